/*
 * Code-behind for an Avalonia user control whose layout comes from markup.
 */
using Avalonia.Controls;

namespace EldeVex.Features.Store;

public partial class StoreOrdersView : UserControl
{
    public StoreOrdersView()
    {
        // Loads the markup layout, so named controls exist only after this call.
        InitializeComponent();
    }
}
