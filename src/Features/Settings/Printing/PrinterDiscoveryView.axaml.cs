/*
 * Moves keyboard focus to the close button once the view's data context becomes a
 * PrinterDiscoveryViewModel.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace EldeVex.Features.Settings.Printing;

public partial class PrinterDiscoveryView : UserControl
{
    public PrinterDiscoveryView() => InitializeComponent();

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not PrinterDiscoveryViewModel)
            return;

        // Posting queues the focus call on the UI thread instead of running it during the data
        // context change.
        Dispatcher.UIThread.Post(() => CloseButton.Focus());
    }
}
