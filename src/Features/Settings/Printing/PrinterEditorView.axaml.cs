/*
 * Moves keyboard focus to the control named DoneButton whenever the view's data context becomes a
 * PrinterEditorViewModel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;

namespace EldeVex.Features.Settings.Printing;

public partial class PrinterEditorView : UserControl
{
    public PrinterEditorView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A null data context or any other type leaves focus unchanged.
        if (DataContext is PrinterEditorViewModel)
        {
            // Defer focus to a later dispatcher pass so Focus() succeeds.
            Dispatcher.UIThread.Post(() => this.FindControl<Button>("DoneButton")?.Focus());
        }
    }
}
