/*
 * Builds parts of the menu view in code rather than markup: a ledger panel, a toggleable modifier
 * option row, a stacked sections panel and a move-table section whose option tiles sit in an
 * adaptive grid. Every element gets its text, visibility and commands through bindings to property
 * names on its DataContext, so the view models must expose those names. Only the move-table
 * section is an instance method, because its tile template needs this view's name scope.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Features.Payment;
using EldeVex.DesignSystem;
using EldeVex.Services;

namespace EldeVex.Features.Menu;

public partial class MenuView : UserControl
{
    private static Control BuildLedgerPanel() => new LedgerPanel();

    private static Control BuildModifierOptionRow()
    {
        var row = new Button();
        row.Classes.Add("optionRow");
        // The button's content is a grid rather than text, so the accessible name comes from the
        // item's Name.
        row.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        // ToggleCommand lives on the enclosing ItemsControl's DataContext rather than on the item,
        // so the binding walks up to the nearest ItemsControl ancestor to find it.
        row.Bind(Button.CommandProperty, new Binding("DataContext.ToggleCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // Passes the bound item itself, so the one shared command knows which option to toggle.
        row.Bind(Button.CommandParameterProperty, new Binding("."));

        // The name takes the remaining width and the price its natural width. The check gets a
        // fixed 20 so the columns line up whether or not the check is shown.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,20"),
            ColumnSpacing = 12
        };
        row.Content = grid;

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        label.Classes.Add("body");
        label.Classes.Add("ink");
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(label);

        var price = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(price, 1);
        price.Classes.Add("secondary");
        price.Classes.Add("tnum");
        price.Classes.Add("inkSoft");
        // Rows without a price hide this text.
        price.Bind(Visual.IsVisibleProperty, new Binding("HasPrice"));
        price.Bind(TextBlock.TextProperty, new Binding("PriceLabel"));
        grid.Children.Add(price);

        var check = new Icon
        {
            Size = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(check, 2);
        // The icon geometry is looked up once from application resources. If there is no current
        // application, null is set.
        check.SetValue(Icon.DataProperty, Application.Current?.FindResource("IconCheck"));
        // Binding to the resource observable rather than setting the value once lets the colour
        // follow later changes to the Orange resource.
        check.Bind(Icon.ForegroundProperty, check.GetResourceObservable("Orange"));
        check.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        grid.Children.Add(check);

        return row;
    }

    /// <summary>
    /// Returns an empty StackPanel with 16 spacing and creates no children itself.
    /// </summary>
    private static Control BuildSectionsPanel() => new StackPanel { Spacing = 16 };

    private Control BuildMoveTableSection()
    {
        var section = new StackPanel { Spacing = 8 };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        section.Children.Add(header);

        var title = new TextBlock();
        Grid.SetColumn(title, 0);
        title.Classes.Add("label");
        title.Classes.Add("ink");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var count = new TextBlock();
        Grid.SetColumn(count, 1);
        count.Classes.Add("secondary");
        count.Classes.Add("tnum");
        count.Classes.Add("inkSoft");
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        header.Children.Add(count);

        var options = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildOptionGrid),
            ItemTemplate = new FuncDataTemplate<MoveTableOptionViewModel>((option, _) => BuildMoveTableTile(option, NameScope.GetNameScope(this)!))
        };
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        section.Children.Add(options);

        return section;
    }

    /// <summary>
    /// Panel used for the tiles: items at least 80 wide, at most 4 columns, 8 spacing between rows
    /// and columns.
    /// </summary>
    private static Panel BuildOptionGrid()
    {
        var panel = new AdaptiveGrid();
        panel.SetValue(AdaptiveGrid.MinItemWidthProperty, 80d);
        panel.SetValue(AdaptiveGrid.MaxColumnsProperty, 4);
        panel.SetValue(AdaptiveGrid.ColumnSpacingProperty, 8d);
        panel.SetValue(AdaptiveGrid.RowSpacingProperty, 8d);
        return panel;
    }
}
