using System;
using System.Threading;
using System.Threading.Tasks;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// The till's state of its fiscal device, owned apart from the views.
/// Dashboards, the receipts list and the settings themselves only <b>read</b> it - so the
/// status survives a tab switch instead of dying with the page that fetched it. Keyed on the
/// <b>address</b>, never the profile instance: navigating back to Settings builds a fresh
/// <c>FiscalSettingsModel</c>, but it still describes the same device, so its answer is adopted
/// instead of being vetoed as "for a till we no longer know".
/// </summary>
public sealed class FiscalRegistrar
{
    /// <summary>A status older than this is asked about again rather than believed.</summary>
    public const long StaleAfterMs = 10 * 60_000L;

    /// <summary>
    /// Guards the state and the driver slot; it is held only for the swap, never across a device
    /// call.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly FiscatTiming _timing;
    private readonly Func<long> _nowMs;
    private FiscatDriver? _driver;
    private State _state = new(null, null, null, null);

    public FiscalRegistrar(FiscalSettingsStore settings, FiscatTiming? timing = null, Func<long>? nowMs = null)
        : this(settings.Profile, timing, nowMs) =>
        // The device can change from the settings screen (save, restore a backup). A profile
        // bound at start would keep driving the old till while the shell announced a new one.
        settings.Changed += (_, _) => Adopt(settings.Profile);

    internal FiscalRegistrar(FiscalDeviceProfile? profile, FiscatTiming? timing = null, Func<long>? nowMs = null)
    {
        _timing = timing ?? new FiscatTiming();
        // Milliseconds since the Unix epoch, the same unit as StaleAfterMs; injectable so
        // staleness can be driven in tests.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _state = new State(profile, null, null, null);
    }

    public event EventHandler? Changed;

    public State Current
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _state;
            }
        }
    }

    /// <summary>Asks the till and records the answer; the one call the shell makes at start and
    /// Settings makes on Refresh/Save/Open shift, so this is the single writer of the badge.</summary>
    public async Task<FiscatOutcome<FiscalStatus>> CheckAsync(FiscalDeviceProfile profile, bool print = false,
        CancellationToken ct = default)
    {
        Adopt(profile);
        var outcome = await DriverFor(profile).StatusAsync(print, ct).ConfigureAwait(false);
        // Matched by address, as in Adopt, so a re-described profile of the same till still takes
        // the answer.
        Update(current => current.Profile?.Address != profile.Address
            // The device changed while it was being asked: the answer belongs to a till that is
            // no longer current, so it is not recorded.
            ? current
            : outcome.Failure is { } failure
                ? current with { Problem = failure }
                : current with { Status = outcome.Data, StatusAtMs = _nowMs(), Problem = null });
        return outcome;
    }

    /// <summary>
    /// Answer for sale-time judgements: refresh from the till only when the cached answer has
    /// gone stale, otherwise hand back what is already known. Returns <c>null</c> when the till
    /// cannot be asked - callers treat that as "know nothing yet".
    /// </summary>
    public async Task<FiscalStatus?> RefreshIfStaleAsync(long maxAgeMs = StaleAfterMs,
        CancellationToken ct = default)
    {
        var current = Current;
        if (current.Profile is not { Enabled: true } profile)
        {
            return null;
        }
        long? age = current.StatusAtMs is { } at ? _nowMs() - at : null;
        // No recorded time, or a negative age from a clock set back, counts as stale. With the
        // default 600000 ms, an answer 599999 ms old is reused and one 600000 ms old is asked
        // again.
        if (current.Status is { } status && current.Problem is null && age is >= 0 and var seen
            && seen < maxAgeMs)
        {
            return status;
        }
        var outcome = await CheckAsync(profile, false, ct).ConfigureAwait(false);
        // A failed check yields null even when an older status is cached.
        return outcome.IsSuccess ? outcome.Data : null;
    }

    /// <summary>Moves the cached till reading to a shift transition this app <b>witnessed</b>
    /// succeed. Only a change of the open flag reaches the listeners; the shift's open and expiry
    /// times are not known after it and are cleared.</summary>
    public void NoteShift(bool open)
    {
        // With no status known, or the flag already matching, the state is returned as is and no
        // event fires.
        Update(current => current.Status is { } status && status.ShiftOpen != open
            ? current with { Status = status with
                               { ShiftOpen = open, ShiftOpenedAtEpochSec = null, ShiftExpiresAtEpochSec = null } }
            : current);
    }

    /// <summary>The driver the sales path talks to, or <c>null</c> when no enabled device is
    /// configured. It is the same driver the status checks use, pointed at the current profile.</summary>
    public FiscatDriver? Driver()
    {
        var profile = Current.Profile;
        return profile is { Enabled: true } ? DriverFor(profile) : null;
    }

    internal void Adopt(FiscalDeviceProfile? profile)
    {
        // The same instance changes nothing and raises no event.
        Update(current => current.Profile == profile
            ? current
            : current.Profile?.Address == profile?.Address
                // The same till, re-described (label, kind, connection mode): the till's own
                // answers are still true - adopt the profile, keep the badge.
                ? current with { Profile = profile }
                // A till we know nothing about must not carry the old one's open/closed claim.
                : new State(profile, null, null, null));
    }

    /// <summary>Every read-modify-write of the till's state, under one lock, so concurrent checks
    /// cannot lose an update.</summary>
    private void Update(Func<State, State> change)
    {
        bool raised;
        using (_gate.EnterScope())
        {
            var next = change(_state);
            // Any new record, even one equal in value, counts as a change; returning the current
            // instance is the only way to stay silent.
            raised = !ReferenceEquals(next, _state);
            _state = next;
        }
        // Raised after the lock is released, so handlers run without holding it.
        if (raised)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reused while the profile still points at the same device: the driver holds the exchange
    /// lock, so a new driver per call would be a new lock and the probe and a sale could talk
    /// over each other.
    /// </summary>
    private FiscatDriver DriverFor(FiscalDeviceProfile profile)
    {
        using (_gate.EnterScope())
        {
            if (_driver is { } driver && driver.Address == FiscatDriver.AddressOf(profile.Host, profile.Port))
            {
                return driver;
            }
            // Created under the lock so concurrent callers share one driver; a different host or
            // port replaces it.
            return _driver = new FiscatDriver(profile.Host, profile.Port, _timing);
        }
    }

    public sealed record State(
        FiscalDeviceProfile? Profile = null, FiscalStatus? Status = null, long? StatusAtMs = null,
        FiscatFailure? Problem = null);
}
