/*
 * Code-behind for an expense view that focuses the cancel button once shown and lets Escape cancel
 * while no cash shortage is shown.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace EldeVex.Features.Supplies;

public partial class ExpenseView : UserControl
{
    public ExpenseView()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Posting runs the focus call in a later dispatcher pass instead of during attachment.
        Dispatcher.UIThread.Post(() => CancelButton.Focus());
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is ExpenseViewModel { IsCashShortageVisible: false } vm)
        {
            vm.CancelCommand.Execute(null);
            // Marking the event handled keeps other handlers from also acting on this Escape
            // press.
            e.Handled = true;
        }
    }
}
