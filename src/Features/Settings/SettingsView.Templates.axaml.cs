/*
 * Builds the code-defined item and panel templates for SettingsView's lists. Each item template
 * creates one control per item, binds its display properties to that item, and sends clicks to a
 * command looked up on the DataContext of the nearest ItemsControl ancestor, with the item itself
 * as the parameter. The panel templates set how those lists lay out their items.
 */
#pragma warning disable AVLN3001 // CompiledBinding fallback (empty data type)

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using EldeVex.DesignSystem;
using EldeVex.Features.Store.Kit;
using EldeVex.Services;

namespace EldeVex.Features.Settings;

public partial class SettingsView : UserControl
{
    // Command on the view model of the hosting ItemsControl.
    private static Binding ItemsHostCommand(string commandName) => new($"DataContext.{commandName}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };

    // Icon row for a choice; the host is bound to SettingsViewModel.
    private static readonly IDataTemplate ChoiceRowTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var row = new ChoiceRow();
        row.Bind(ChoiceRow.IconProperty, new Binding("Icon") { Converter = AreaConverters.IconKey });
        row.Bind(ChoiceRow.TitleProperty, new Binding("Title"));
        row.Bind(ChoiceRow.CaptionProperty, new Binding("Caption"));
        row.Bind(ChoiceRow.IsSelectedProperty, new Binding("IsSelected"));
        // The automation name follows Title, so assistive tools announce the same text the row
        // shows.
        row.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        row.Bind(Button.CommandProperty, ItemsHostCommand("SelectCustomerDisplayModeCommand"));
        // A binding with no path yields the item itself, so the command receives the clicked
        // choice.
        row.Bind(Button.CommandParameterProperty, new Binding());
        return row;
    });

    /// <summary>
    /// Chips flow onto further lines when a row fills, with 8 units between them.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ChipPanelTemplate =
        new(() => new WrapPanel { ItemSpacing = 8 });

    // Chip button; the host is bound to MenuBoardSettingsViewModel.
    private static readonly IDataTemplate ChipTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var chip = new Button();
        chip.Classes.Add("chip");
        // The "selected" style class is added while IsSelected is true and removed when it turns
        // false.
        chip.BindClass("selected", new Binding("IsSelected"), null!);
        chip.Bind(ContentControl.ContentProperty, new Binding("Name"));
        chip.Bind(Button.CommandProperty, ItemsHostCommand("ToggleCategoryCommand"));
        chip.Bind(Button.CommandParameterProperty, new Binding());
        return chip;
    });

    /// <summary>
    /// One row means every segment sits side by side in cells of equal width.
    /// </summary>
    private static readonly FuncTemplate<Panel?> SegmentPanelTemplate =
        new(() => new UniformGrid { Rows = 1 });

    // Appearance segment; the host is bound to SettingsViewModel.
    private static readonly IDataTemplate AppearanceSegmentTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var segment = new RadioButton();
        segment.Classes.Add("segment");
        // A shared group name makes the segments mutually exclusive, like a single radio group.
        segment.GroupName = "settingsAppearance";
        segment.Bind(ContentControl.ContentProperty, new Binding("Title"));
        // OneWay only reads IsSelected, so a click reaches the view model through
        // SelectAppearanceCommand and never writes IsSelected directly.
        segment.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.OneWay });
        segment.Bind(Button.CommandProperty, ItemsHostCommand("SelectAppearanceCommand"));
        segment.Bind(Button.CommandParameterProperty, new Binding());
        return segment;
    });

    private static readonly FuncTemplate<Panel?> LedgerPanelTemplate =
        new(() => new LedgerPanel());
}
