using Avalonia;
using Avalonia.Controls;

namespace EldeVex.Features.Orders;

/// <summary>
/// Лента заказов. На широком окне (<see cref="OrdersSplit.Splits"/>) карточка заказа стоит рядом с
/// лентой, на узком — всплывает поверх неё.
/// </summary>
public partial class OrdersView : UserControl
{
    public OrdersView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => ApplySplit();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        ApplySplit();
    }

    /// <summary>Сообщает ширину модели и раскладывает колонки: лента фиксированной ширины и карточка.</summary>
    private void ApplySplit()
    {
        if (DataContext is not OrdersViewModel model || Bounds.Width <= 0) return;

        var split = OrdersSplit.Splits(Bounds.Width);
        model.IsSplit = split;
        Layout.ColumnDefinitions[0].Width = split ? OrdersSplit.FeedPaneColumn : GridLength.Star;
        Layout.ColumnDefinitions[1].Width = split ? GridLength.Star : GridLength.Auto;
        FeedPane.Margin = split
            ? new Thickness(OrdersSplit.PageMargin, 0, OrdersSplit.Gap, 0)
            : new Thickness(OrdersSplit.PageMargin, 0);
    }
}
