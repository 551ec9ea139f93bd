using Avalonia.Controls;

namespace EldeVex.Features.Store;

public partial class StoreSuppliersView : UserControl
{
    public StoreSuppliersView()
    {
        // Builds the child controls declared in this view's paired XAML markup.
        this.InitializeComponent();
    }
}
