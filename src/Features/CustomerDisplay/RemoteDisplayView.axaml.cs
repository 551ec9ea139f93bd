using Avalonia.Controls;
using Avalonia.Threading;

namespace EldeVex.Features.CustomerDisplay;

/// <summary>Экран гостя на всё окно; из угла — выход из режима.</summary>
public partial class RemoteDisplayView : UserControl
{
    private static readonly TimeSpan Hold = TimeSpan.FromSeconds(2);
    private readonly DispatcherTimer _hold;

    public RemoteDisplayView()
    {
        InitializeComponent();
        _hold = new DispatcherTimer { Interval = Hold };
        _hold.Tick += (_, _) => Leave();
        LeaveCorner.PointerPressed += (_, e) =>
        {
            if (e.ClickCount >= 3) Leave();
            else _hold.Start();
        };
        LeaveCorner.PointerReleased += (_, _) => _hold.Stop();
        LeaveCorner.PointerCaptureLost += (_, _) => _hold.Stop();
    }

    private void Leave()
    {
        _hold.Stop();
        (DataContext as RemoteDisplayViewModel)?.LeaveCommand.Execute(null);
    }
}
