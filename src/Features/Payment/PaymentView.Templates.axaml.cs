/*
 * Builds in code the item templates and item panels that PaymentView assigns to its lists:
 * ledger-style bill lines and payment-method rows, wrapping chips and an adaptive tile grid. Each
 * template call creates fresh controls, so one static template can serve several lists, as
 * ChipTemplate does for both chip lists. Row and chip buttons hold no command of their own; they
 * bind through AncestorCommand to a command on the hosting list's DataContext and pass their item
 * as the parameter. Selection shows through the "selected" class, bound to the item's IsSelected.
 */
namespace EldeVex.Features.Payment;

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using EldeVex.DesignSystem;

public partial class PaymentView : UserControl
{
    internal static readonly FuncDataTemplate<object> BillLineTemplate = new((_, _) =>
    {
        var line = new BillLine();
        line.Bind(BillLine.LabelProperty, new Binding("Name"));
        // A Binding with no path hands the whole item to the converter, so PaymentBill.LineDetail
        // and LineAmount derive their text from the full line object, not from one property.
        line.Bind(BillLine.DetailProperty, new Binding { Converter = PaymentBill.LineDetail });
        line.Bind(BillLine.ValueProperty, new Binding { Converter = PaymentBill.LineAmount });
        return line;
    });

    internal static readonly FuncTemplate<Panel?> LedgerPanelTemplate = new(() =>
    {
        var panel = new LedgerPanel();
        // Template priority lets styles or local values still override the inset.
        panel.SetValue(LedgerPanel.SeparatorInsetProperty, 40d, BindingPriority.Template);
        return panel;
    });

    internal static readonly FuncDataTemplate<object> MethodRowTemplate = new((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("methodRow");
        // The class is added while IsSelected is true and removed when it turns false, so styles
        // keyed on "methodRow.selected" follow the item.
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        button.Bind(Button.CommandProperty, AncestorCommand("SelectMethodCommand"));
        // The empty Binding passes the item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // Columns are a fixed 28 px for the glyph, the remaining width for the title and a
        // content-sized column for the check mark.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*,Auto"),
            ColumnSpacing = 12d,
        };
        button.Content = grid;

        var glyph = new Icon();
        grid.Children.Add(glyph);
        Grid.SetColumn(glyph, 0);
        glyph.Classes.Add("glyph");
        glyph.Bind(Icon.SymbolProperty, new Binding("IconKey"));
        glyph.Size = 20d;
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;

        var label = new TextBlock();
        grid.Children.Add(label);
        Grid.SetColumn(label, 1);
        label.Classes.Add("body");
        label.Classes.Add("ink");
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Bind(TextBlock.TextProperty, new Binding("Title"));

        var check = new Icon();
        grid.Children.Add(check);
        Grid.SetColumn(check, 2);
        // Resource observables resolve from the icon's place in the tree and update if the
        // resource changes later.
        check.Bind(Icon.DataProperty, check.GetResourceObservable("IconCheck"));
        check.Size = 15d;
        check.Bind(Icon.ForegroundProperty, check.GetResourceObservable("Orange"));
        check.VerticalAlignment = VerticalAlignment.Center;
        // The check mark appears only on the selected row.
        check.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

        return button;
    });

    internal static readonly FuncTemplate<Panel?> ChipPanelTemplate = new(() =>
    {
        var panel = new WrapPanel();
        panel.SetValue(WrapPanel.ItemSpacingProperty, 8d, BindingPriority.Template);
        return panel;
    });

    internal static readonly FuncDataTemplate<object> ChipTemplate = new((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("chip");
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, AncestorCommand("SelectChipCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());

        var text = new TextBlock();
        button.Content = text;
        text.Classes.Add("tnum");
        text.Bind(TextBlock.TextProperty, new Binding("Title"));

        return button;
    });

    internal static readonly FuncTemplate<Panel?> TileGridTemplate = new(() =>
    {
        var panel = new AdaptiveGrid();
        panel.SetValue(AdaptiveGrid.MinItemWidthProperty, 150d, BindingPriority.Template);
        panel.SetValue(AdaptiveGrid.MaxColumnsProperty, 2, BindingPriority.Template);
        panel.SetValue(AdaptiveGrid.ColumnSpacingProperty, 12d, BindingPriority.Template);
        panel.SetValue(AdaptiveGrid.RowSpacingProperty, 12d, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// For "SelectChipCommand" the path becomes "DataContext.SelectChipCommand", resolved on the
    /// nearest ItemsControl ancestor.
    /// </summary>
    private static Binding AncestorCommand(string command) =>
        new("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };
}
