/*
 * Avalonia user control whose only work is loading its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace EldeVex.Features.Orders;

public partial class OrderDetailContent : UserControl
{
    public OrderDetailContent()
    {
        // Builds the control's content from its paired XAML markup.
        InitializeComponent();
    }
}
