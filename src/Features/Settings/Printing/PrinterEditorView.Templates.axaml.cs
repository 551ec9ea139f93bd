/*
 * Builds in code the item templates and layout panels for two chip lists, one of code pages and
 * one of sections. Each item becomes a button from CreateChip, so both lists share the same
 * selection styling and command wiring. Code-page chips show the item's Title, while section chips
 * show Name next to a dimmed footnote.
 */
namespace EldeVex.Features.Settings.Printing;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

public partial class PrinterEditorView : UserControl
{
    /// <summary>
    /// The template runs its factory each time a panel is needed, so every list gets its own
    /// WrapPanel.
    /// </summary>
    private static readonly ITemplate<Panel?> CodePageChipsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 8 });

    private static readonly IDataTemplate CodePageChipTemplate =
        new FuncDataTemplate<object>((item, _) =>
        {
            var button = CreateChip("SelectPageCommand");
            button.Bind(ContentControl.ContentProperty, new Binding("Title"));
            return button;
        });

    private static readonly ITemplate<Panel?> SectionChipsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 8 });

    private static readonly IDataTemplate SectionChipTemplate =
        new FuncDataTemplate<object>((item, _) =>
        {
            var button = CreateChip("ToggleSectionCommand");

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));

            var missing = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.7,
                Text = "· нет в админке"
            };
            missing.Classes.Add("footnote");
            // The footnote is shown only for sections missing from the admin directory.
            missing.Bind(Visual.IsVisibleProperty, new Binding("IsLocalOnly"));

            button.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { name, missing }
            };
            return button;
        });

    private static Button CreateChip(string commandName)
    {
        var button = new Button();
        button.Classes.Add("chip");
        // The "selected" class follows the item's IsSelected value as it changes.
        button.BindClass("selected", new Binding("IsSelected"), null);
        // The button's DataContext is the item, so the command is looked up on the nearest
        // ItemsControl ancestor's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the item itself, telling the command which chip was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
