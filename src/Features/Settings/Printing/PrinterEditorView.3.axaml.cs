namespace EldeVex.Features.Settings.Printing;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using EldeVex.Features.TableManagement;
using EldeVex.Synchronization;

public partial class PrinterEditorView : UserControl
{
    /// <summary>
    /// Each use of this template builds a new WrapPanel, so one static instance can serve every
    /// list.
    /// </summary>
    private static readonly ITemplate<Panel?> CategoryItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 8 });

    private static readonly IDataTemplate CategoryItemTemplate =
        new FuncDataTemplate<object>((item, _) =>
        {
            var button = CreateChip("ToggleCategoryCommand");
            button.Bind(ContentControl.ContentProperty, new Binding("Name"));
            return button;
        });

    private static readonly ITemplate<Panel?> HallItemsPanel =
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 8 });

    private static readonly IDataTemplate HallItemTemplate =
        new FuncDataTemplate<object>((item, _) =>
        {
            var button = CreateChip("ToggleHallCommand");

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));

            var missing = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.7,
                Text = "· нет в админке"
            };
            missing.Classes.Add("footnote");
            // The footnote is shown only for items whose IsMissingInAdmin is true.
            missing.Bind(Visual.IsVisibleProperty, new Binding("IsMissingInAdmin"));

            button.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { name, missing }
            };
            return button;
        });

    public PrinterEditorView()
    {
        InitializeComponent();
    }

    private static Button CreateChip(string commandName)
    {
        var button = new Button();
        button.Classes.Add("chip");
        button.BindClass("selected", new Binding("IsSelected"), null);
        // The chip's own DataContext is the list item, so the command is taken from the
        // DataContext of the nearest enclosing ItemsControl, which must expose this command.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding passes the chip's own item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
