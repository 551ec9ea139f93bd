/*
 * Adapts a PrinterDiscovery instance for a printer-search view by exposing its scan state as
 * bindable properties and commands. The constructor subscribes to the discovery's PropertyChanged,
 * and OnDiscoveryChanged turns each relevant change into view-level notifications and re-checks of
 * the scan commands. Picking a printer and closing are handed back to the creator through the two
 * delegates. Release unsubscribes and stops scanning when the view is done.
 */
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using EldeVex.Core.Printing;

namespace EldeVex.Features.Settings.Printing;

public sealed partial class PrinterDiscoveryViewModel : ObservableObject
{
    private readonly PrinterDiscovery _discovery = new();
    private readonly System.Action<DiscoveredPrinter> _pick;
    private readonly System.Action _close;

    public PrinterDiscoveryViewModel(System.Action<DiscoveredPrinter> pick, System.Action close)
    {
        _pick = pick;
        _close = close;
        _discovery.PropertyChanged += OnDiscoveryChanged;
    }

    public PrinterDiscovery Discovery => _discovery;
    public bool IsSearching => _discovery.IsScanning;
    public bool IsSubnetScanning => _discovery.IsSubnetScanning;
    public bool IsBusy => _discovery.IsBusy;
    /// <summary>
    /// Both scan commands use this as their CanExecute, so a new scan cannot start while one is
    /// running once OnDiscoveryChanged re-checks them.
    /// </summary>
    public bool CanScan => !_discovery.IsBusy;
    public bool IsEmptyHintVisible => !_discovery.HasFound && !_discovery.IsBusy;
    /// <summary>
    /// SubnetProgress is treated as a fraction, so 0.456 becomes 45.6 and rounds to 46.
    /// </summary>
    public int SubnetPercent => (int)System.Math.Round(_discovery.SubnetProgress * 100);

    public Task ActivateAsync() => _discovery.StartAsync();

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task SearchAgainAsync()
    {
        // Fresh window: forget last round and re-read the OS queue (the user may
        // have added or removed a printer since this tab was left).
        _discovery.Reset();
        _discovery.LoadSystemPrinters();
        await _discovery.StartAsync();
    }

    [RelayCommand(CanExecute = nameof(CanScan))]
    private Task ScanSubnetAsync() => _discovery.ScanSubnetAsync();

    [RelayCommand]
    private void Stop() => _discovery.Stop();

    [RelayCommand]
    private void Pick(DiscoveredPrinter printer) => _pick(printer);

    [RelayCommand]
    private void Close() => _close();

    public void Release()
    {
        // Unsubscribing before Stop means any changes Stop raises no longer reach this view model.
        _discovery.PropertyChanged -= OnDiscoveryChanged;
        _discovery.Stop();
    }

    private void OnDiscoveryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // These flags drive five derived properties and both CanExecute checks, so a change to
            // any one of them raises all of them.
            case nameof(PrinterDiscovery.IsScanning):
            case nameof(PrinterDiscovery.IsSubnetScanning):
            case nameof(PrinterDiscovery.IsBusy):
                OnPropertyChanged(nameof(IsSearching));
                OnPropertyChanged(nameof(IsSubnetScanning));
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanScan));
                OnPropertyChanged(nameof(IsEmptyHintVisible));
                SearchAgainCommand.NotifyCanExecuteChanged();
                ScanSubnetCommand.NotifyCanExecuteChanged();
                break;
            case nameof(PrinterDiscovery.SubnetProgress):
                OnPropertyChanged(nameof(SubnetPercent));
                break;
            // HasFound only affects whether the empty hint shows.
            case nameof(PrinterDiscovery.HasFound):
                OnPropertyChanged(nameof(IsEmptyHintVisible));
                break;
        }
    }
}
