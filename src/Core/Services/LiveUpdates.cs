using System;
using System.Collections.Generic;
using System.Threading;

namespace EldeVex.Core.Services;

/// <summary>What the screen is showing, in terms the updater can reason about.</summary>
public readonly record struct LiveScreen(string? MenuTableId, bool HasCover, bool HallBusy,
                                         bool OrdersVisible, bool ShiftVisible);

/// <summary>One moment's refresh plan, decided once under the updater's lock.
/// <para><paramref name="Retry"/> is a hall refresh the screen couldn't take yet, kept for the
/// next tick.</para></summary>
public readonly record struct LivePlan(bool Hall, bool OpenTable, bool Orders, bool Shift, bool Ring, bool Retry);

/// <summary>
/// Everything that changed since the last refresh, reduced to which of <b>our</b> fixed
/// questions changed. A push is never the thing to paint — it's a reason to ask, and the answer
/// comes from REST.
///
/// <para>One entry per <b>question</b>, not per event — ten notes on the same table are one
/// fetch. And nothing is stored about <i>what</i> changed: the next REST view is authoritative,
/// so a note's contents are dropped rather than remembered.</para></summary>
public sealed class LiveUpdates
{
    readonly Lock _gate = new();
    /// <summary>
    /// Ordinal matching means table ids must match the menu's id exactly, including case.
    /// </summary>
    readonly HashSet<string> _tables = new(StringComparer.Ordinal);
    bool _hall, _anyTable, _orders, _guestOrder, _shift, _money;

    /// <summary>A note arrived. Returns false when the kind is one <b>we</b> don't act on,
    /// so one more word from the server is one word ignored, not a reload.</summary>
    public bool Note(string type, string? tableId, string? source)
    {
        // Notes and Take share this lock, so a note can't land between building the plan and
        // clearing the flags.
        using var _ = _gate.EnterScope();
        if (type.StartsWith("shift.", StringComparison.Ordinal)) _shift = true;
        else if (type.StartsWith("order.", StringComparison.Ordinal))
        {
            _hall = true;
            _orders = true;
            // With no table id, the note still asks for orders and the hall, but it names no open
            // table.
            if (tableId is { Length: > 0 }) _tables.Add(tableId);
            // An order that didn't come from the cash desk rings; our own creates don't.
            if (type == "order.created" && !string.Equals(source, "cash", StringComparison.OrdinalIgnoreCase))
                _guestOrder = true;
            // Paid, completed or cancelled: the shift's money moved.
            if (type is "order.paid" or "order.completed" or "order.cancelled")
                _money = true;
        }
        else return false;
        return true;
    }

    /// <summary>A <c>hall.updated</c> arrived — the table map.</summary>
    public void NoteHall()
    {
        using var _ = _gate.EnterScope();
        _hall = true;
    }

    /// <summary>The feed came back, so what changed while it was gone is unknowable: ask
    /// everything. The shift is asked for only after a real reconnect. Ring is not asked
    /// for.</summary>
    public void NoteResync(bool reconnected)
    {
        using var _ = _gate.EnterScope();
        _hall = _anyTable = _orders = true;
        // The |= keeps a pending shift note when this resync isn't a reconnect.
        _shift |= reconnected;
        _money = true;
    }

    /// <summary>Turns the pending notes into one plan for the given screen and clears them;
    /// a hall refresh the busy screen can't take is kept for the next tick.</summary>
    public LivePlan Take(LiveScreen s)
    {
        using var _ = _gate.EnterScope();
        var hall = _hall && !s.HasCover;
        var paint = hall && !s.HallBusy;
        // Ring ignores the screen, and a shift note asks for the shift even when it isn't visible.
        var plan = new LivePlan(
            paint,
            s.MenuTableId is { Length: > 0 } id && (_anyTable || _tables.Contains(id)),
            _orders && s.OrdersVisible,
            _shift || (_money && s.ShiftVisible),
            _guestOrder,
            hall && s.HallBusy);     // deferred, not spent: say it when the interruption ends
        // Only a deferred hall refresh survives. A covered screen drops the hall note entirely, so
        // a later cover removal gets no hall refresh from notes made while it was up.
        _hall = plan.Retry;
        // Flags the screen couldn't use are cleared too. Orders noted while the orders list is
        // hidden are not asked for later.
        _anyTable = _orders = _guestOrder = _shift = _money = false;
        _tables.Clear();
        return plan;
    }

}
