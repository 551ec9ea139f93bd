/*
 * Builds, in code, the items panel and the two row templates used by the supplies view's lists.
 * Supply rows are buttons that pass their own item to OpenSupplyCommand. That command is taken
 * from the data context of the nearest enclosing ItemsControl. Payment rows are MoneyRow controls
 * whose text comes from the item. Every row is built the same way, and its bindings take their
 * values from the item Avalonia sets as the row's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using EldeVex.DesignSystem;
using EldeVex.Features.Store.Kit;
using EldeVex.Features.Supplies.Controls;

namespace EldeVex.Features.Supplies;

public partial class SuppliesView : UserControl
{
    /// <summary>
    /// Each time the template is built, FuncTemplate calls the lambda, so every list gets its own
    /// LedgerPanel instance.
    /// </summary>
    public static ITemplate<Panel?> LedgerItemsPanel { get; } =
        new FuncTemplate<Panel?>(() => new LedgerPanel());

    /// <summary>
    /// FuncDataTemplate&lt;object&gt; matches any item, and the builder ignores both its arguments.
    /// Row content comes only from bindings.
    /// </summary>
    public static IDataTemplate SupplyRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildSupplyRow());

    public static IDataTemplate PaymentRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildPaymentRow());

    private static Control BuildSupplyRow()
    {
        var button = new LedgerButton();
        // The relative source walks up to the nearest ItemsControl, so the command is read from
        // the list's data context rather than from the row item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenSupplyCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A binding with no path passes the row's item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The content is a grid with no text of its own, so SupplierTitle supplies the accessible name.
        button.Bind(AutomationProperties.NameProperty, new Binding("SupplierTitle"));

        // "*,Auto" gives the details column the remaining width and sizes the amount column to its
        // text, so long titles wrap instead of squeezing the amount.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        button.Content = grid;

        var details = new StackPanel { Spacing = 3 };
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("body");
        title.Classes.Add("ink");
        title.Bind(TextBlock.TextProperty, new Binding("SupplierTitle"));
        details.Children.Add(title);

        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        details.Children.Add(meta);

        var badge = new SupplyPaymentBadge { IsShort = true };
        badge.Bind(SupplyPaymentBadge.SourceProperty, new Binding("Source"));
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasPayment"));
        meta.Children.Add(badge);

        var date = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        date.Classes.Add("footnote");
        date.Classes.Add("tnum");
        date.Classes.Add("inkSoft");
        date.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        meta.Children.Add(date);

        // Comments show at most two lines and are cut with an ellipsis. HasComment hides the block
        // entirely.
        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        note.Classes.Add("footnote");
        note.Classes.Add("inkSoft");
        note.Bind(Visual.IsVisibleProperty, new Binding("HasComment"));
        note.Bind(TextBlock.TextProperty, new Binding("Comment"));
        details.Children.Add(note);

        // Top alignment keeps the amount level with the title's first line. The 12-unit left
        // margin separates it from the details column.
        var amount = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(amount, 1);
        amount.Classes.Add("amount");
        amount.Classes.Add("ink");
        amount.Bind(TextBlock.TextProperty, new Binding("TotalFormatted"));
        grid.Children.Add(amount);

        return button;
    }

    private static Control BuildPaymentRow()
    {
        var row = new MoneyRow();
        row.Bind(MoneyRow.TitleProperty, new Binding("Title"));
        row.Bind(MoneyRow.CaptionProperty, new Binding("Caption"));
        row.Bind(MoneyRow.AmountProperty, new Binding("AmountText"));
        // The tone is set once rather than bound, so every payment row shows its amount as
        // negative.
        row.AmountTone = AmountTone.Negative;
        return row;
    }
}
