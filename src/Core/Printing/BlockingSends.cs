using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace EldeVex.Core.Printing;

/// <summary>
/// Runs blocking sends (spooler, COM port) on the thread pool so a dead printer cannot
/// freeze the till.
/// </summary>
/// <remarks>
/// A send that outlives its budget keeps running and is remembered per printer.
/// While it still runs, the next send to that printer is refused, so two jobs
/// never interleave on one head. Once it has finished, a retry of the very same
/// bytes is skipped, because they already reached the printer.
/// </remarks>
internal sealed class BlockingSends
{
    /// <summary>
    /// One lock covers both tables, so checking for a late write, consuming a delivered body and
    /// starting a send happen as one step.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds at most one late write per printer key, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, (byte[] Body, Task Task)> _late = new(StringComparer.Ordinal);

    /// <summary>
    /// Bodies of late writes that finished successfully before anyone sent them
    /// again. Looked up by reference; an entry leaves the moment it is consumed.
    /// </summary>
    private readonly ConditionalWeakTable<byte[], object> _deliveredLate = [];
    /// <summary>
    /// The value is never read; only presence in the table counts.
    /// </summary>
    private static readonly object Marker = new();

    /// <summary>
    /// Runs <paramref name="send"/> waiting at most <paramref name="budget"/>. On timeout
    /// the write goes on in the background and is tracked for this printer until it ends.
    /// </summary>
    public async Task RunAsync(string key, byte[] data, Action send, TimeSpan budget, string what, CancellationToken ct = default)
    {
        Task work;
        lock (_gate)
        {
            // A timed-out write to this printer is still running: refuse rather
            // than let two jobs interleave on the same head.
            if (_late.TryGetValue(key, out var previous))
            {
                if (!previous.Task.IsCompleted)
                    throw new PrintException($"{what} всё ещё занят предыдущим листом — проверьте, что принтер включён и подключён");

                // Removed whether it succeeded or failed. A failed late write leaves no mark, so a
                // retry is sent normally.
                _late.Remove(key);
                // Matched by reference, so a retry is skipped only when it passes the same array,
                // not an equal copy.
                if (previous.Task.IsCompletedSuccessfully)
                {
                    // The late write did finish: remember its bytes so a retry
                    // of the same body is not sent again.
                    _deliveredLate.AddOrUpdate(previous.Body, Marker);
                }
            }

            // A late write that settled has already landed: re-queueing it
            // would print the receipt a second time.
            if (_deliveredLate.Remove(data))
                return;

            // Started under the lock so no other caller can slip in between the checks and the
            // start. If ct is already cancelled, the send never runs and the wait below throws.
            work = Task.Run(send, ct);
        }

        try
        {
            // Only the timeout is handled here; an exception thrown by the send itself surfaces
            // unchanged.
            await work.WaitAsync(budget, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Keep the bytes and the running write together, so the next send
            // to this printer knows about it.
            lock (_gate)
                _late[key] = (data, work);
            // Reading Exception marks a later failure as observed, so it does not raise
            // TaskScheduler.UnobservedTaskException.
            work.ContinueWith(done => done.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw new PrintException($"{what} не принял данные за {(int)budget.TotalSeconds} с — проверьте, что принтер включён и подключён");
        }
        catch (OperationCanceledException) when (!work.IsCompleted)
        {
            // The caller gave up but the write goes on: track it like a timed-out one.
            lock (_gate)
                _late[key] = (data, work);
            work.ContinueWith(done => done.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw;
        }
    }
}
