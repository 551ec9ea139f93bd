/*
 * Loads the markup, then sets code-built panels and item templates on three item controls, and
 * moves keyboard focus into the search box once the view has loaded.
 */
namespace EldeVex.Features.Menu;

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Threading;

public partial class MenuView : UserControl
{
    public MenuView()
    {
        // Must come first, because the named controls used below are only assigned once the markup
        // is loaded.
        InitializeComponent();
        // The order ledger, modifier rows and move-table sections are built in code (MenuView.cs).
        OrderLines.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildLedgerPanel());
        ModifierOptions.ItemTemplate = new FuncDataTemplate<ModifierOptionViewModel>((_, _) => BuildModifierOptionRow());
        MoveSections.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildSectionsPanel());
        MoveSections.ItemTemplate = new FuncDataTemplate<MoveTableSection>((_, _) => BuildMoveTableSection());
        this.Loaded += (_, _) =>
        {
            if (MenuSearchBox is { } target)
            {
                // Background priority runs the focus call after queued layout and render work.
                Dispatcher.UIThread.Post(() => target.Focus(), DispatcherPriority.Background);
            }
        };
    }
}
