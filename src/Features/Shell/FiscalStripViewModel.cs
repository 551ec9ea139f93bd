/*
 * Gathers the cashier's shift, the registrar's state, the device settings and the fiscal journal
 * into a bindable list of strip view models for the shell. The constructor subscribes to change
 * events from the config store, the shift store and the fiscal services. It also starts a
 * half-minute dispatcher timer and builds the list once. Every event goes through Schedule, which
 * keeps at most one posted Recompute waiting on the UI thread. Recompute asks FiscalStrips.Of for
 * the current list and replaces the collection only when that list differs. Each strip view model
 * gets the same ActCommand, whose press raises Acted, and Dispose stops the timer and removes
 * every handler the constructor added.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Shell;

/// <summary>
/// Wraps one FiscalStrip for binding, passing its text, action title and urgency straight through,
/// together with the command that reports a press back to the owner.
/// </summary>
public sealed class FiscalStripViewModel
{
    public FiscalStripViewModel(FiscalStrip strip, IRelayCommand<FiscalStrip> act)
    {
        Strip = strip;
        Act = act;
    }

    public FiscalStrip Strip { get; }
    public string Text => Strip.Text;
    public string ActionTitle => Strip.ActionTitle;
    public bool IsUrgent => Strip.Urgent;
    public IRelayCommand<FiscalStrip> Act { get; }
}

/// <summary>
/// The fiscal strips shown at the moment. Rebuilt on changes of the journal, the registrar, the settings and the shift,
/// and by a half-minute tick, which carries the expiring-shift countdown between events.
/// </summary>
public sealed partial class FiscalNoticeViewModel : ObservableObject, IDisposable
{
    // Keeps the countdown going while no event arrives.
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);

    private readonly DeviceConfigStore _deviceConfig;
    private readonly ShiftStore _shifts;
    private readonly FiscalServices _fiscal;
    /// <summary>
    /// Called on every rebuild to turn table ids on receipts into the table numbers shown in strip
    /// texts.
    /// </summary>
    private readonly Func<System.Collections.Generic.IReadOnlyDictionary<string, string>> _tableNumbers;
    /// <summary>
    /// Optional; when null, Recompute passes null refunds to FiscalStrips.Of, which then builds no
    /// refund strips.
    /// </summary>
    private readonly Func<System.Collections.Generic.IReadOnlyList<FiscalTaskDto>> _refunds;
    private readonly Func<long> _nowMs;
    private readonly Avalonia.Threading.DispatcherTimer _timer;
    /// <summary>
    /// True from the moment a rebuild is posted until it starts, so events arriving in between add
    /// no second post.
    /// </summary>
    private bool _queued;
    private bool _disposed;

    public FiscalNoticeViewModel(
        DeviceConfigStore deviceConfig,
        ShiftStore shifts,
        FiscalServices fiscal,
        Func<System.Collections.Generic.IReadOnlyDictionary<string, string>> tableNumbers,
        Func<System.Collections.Generic.IReadOnlyList<FiscalTaskDto>> source = null,
        Func<long> nowMs = null)
    {
        _deviceConfig = deviceConfig;
        _shifts = shifts;
        _fiscal = fiscal;
        _tableNumbers = tableNumbers;
        _refunds = source;
        // Unix milliseconds; without an injected clock the current UTC time is used.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        _deviceConfig.PropertyChanged += OnConfigChanged;
        _shifts.PropertyChanged += OnShiftChanged;
        _fiscal.Journal.Changed += OnFiscalChanged;
        _fiscal.Registrar.Changed += OnFiscalChanged;
        _fiscal.Shifts.OpenProblemChanged += OnFiscalChanged;

        // The tick calls Recompute directly rather than through Schedule, so it runs even while a
        // posted rebuild is waiting.
        _timer = new Avalonia.Threading.DispatcherTimer(Tick,
            Avalonia.Threading.DispatcherPriority.Background, (_, _) => Recompute());
        _timer.Start();

        // Builds once at once, so strips are present before the first event or tick.
        Recompute();
    }

    public ObservableCollection<FiscalStripViewModel> Strips { get; } = [];

    /// <summary>
    /// Backs the generated HasStrips property, which Recompute updates only after it has replaced
    /// the list.
    /// </summary>
    [ObservableProperty] private bool _hasStrips;

    /// <summary>Raised when the cashier presses a strip's action.</summary>
    public event Action<FiscalStrip> Acted;

    [RelayCommand]
    private void Act(FiscalStrip strip)
    {
        // A null parameter is ignored and raises nothing.
        if (strip != null)
            Acted?.Invoke(strip);
    }

    /// <summary>Rebuilds the strips soon, for changes that no event reports.</summary>
    public void Invalidate() => Schedule();

    private void OnConfigChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the fiscal flag and the fiscal settings affect the strips; other settings changes
        // are ignored.
        if (e.PropertyName is nameof(DeviceConfigStore.IsFiscat) or nameof(DeviceConfigStore.Fiscal))
            Schedule();
    }

    // The cashier opens or closes the shift: rebuild without waiting for the tick.
    private void OnShiftChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShiftStore.Current) or nameof(ShiftStore.IsOpen) or nameof(ShiftStore.IsResolved))
            Schedule();
    }

    // A burst of these is folded into one rebuild.
    private void OnFiscalChanged(object sender, System.EventArgs e) => Schedule();

    /// <summary>
    /// The first call posts; further calls before the post runs return early, so ten events in a
    /// row give one Recompute. _queued is cleared before Recompute runs, so an event raised during
    /// the rebuild queues another one.
    /// </summary>
    private void Schedule()
    {
        if (_queued || _disposed)
            return;
        _queued = true;
        UiThread.Post(() =>
        {
            _queued = false;
            Recompute();
        });
    }

    internal void Recompute()
    {
        // Ticks or posted callbacks that arrive after Dispose do nothing.
        if (_disposed)
            return;
        System.Collections.Generic.IReadOnlyList<FiscalStrip> notices;
        try
        {
            notices = FiscalStrips.Of(
                _deviceConfig.IsFiscat,
                _fiscal.Registrar.Current,
                _shifts.IsResolved,
                _shifts.IsOpen,
                _fiscal.Shifts.OpenProblem,
                _fiscal.Journal.Attention(),
                _tableNumbers(),
                _nowMs(),
                System.TimeZoneInfo.Local,
                _refunds?.Invoke());
        }
        catch (Exception error)
        {
            AppLog.Warn("fiscal", "полосы ФР не собраны: " + error.Message);
            // On failure the strips already shown stay unchanged.
            return;
        }

        // Compares with FiscalStrip's own equality; an unchanged list leaves the collection and
        // HasStrips alone, so a tick with nothing new changes nothing in the view.
        if (notices.SequenceEqual(Strips.Select(s => s.Strip)))
            return;
        Strips.Clear();
        foreach (var notice in notices)
            Strips.Add(new FiscalStripViewModel(notice, ActCommand));
        HasStrips = Strips.Count > 0;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set first, so a second Dispose and any callback still queued return early.
        _disposed = true;
        _timer.Stop();
        _deviceConfig.PropertyChanged -= OnConfigChanged;
        _shifts.PropertyChanged -= OnShiftChanged;
        _fiscal.Journal.Changed -= OnFiscalChanged;
        _fiscal.Registrar.Changed -= OnFiscalChanged;
        _fiscal.Shifts.OpenProblemChanged -= OnFiscalChanged;
    }
}
