/*
 * Sends finished journal documents that the server has not yet heard about, one at a time in
 * creation order, and marks each one reported once it is settled. FlushAsync takes the list from
 * FiscalJournal.Unreported and builds each request with RequestOf, which uses SplitOf and
 * IsoInstant. It then hands the request to the send delegate. Decode errors and lasting refusals
 * still mark the entry as reported. Any other ApiException stops the pass, so the remaining
 * entries wait for a later flush.
 */
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Services;
using System.Globalization;
using System.Text.Json.Nodes;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Delivers offline journal documents to the server.
/// </summary>
public sealed class FiscalDocumentReporter
{
    private readonly FiscalJournal _journal;
    private readonly Func<FiscalDocumentRequestDto, Task> _send;
    private readonly Func<long> _nowMs;
    /// <summary>
    /// Serializes FlushAsync calls so that two overlapping flushes cannot take the same Unreported
    /// list and send a document twice.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    public FiscalDocumentReporter(FiscalJournal journal, FiscalApi api)
        : this(journal, async body =>
        {
            var result = await api.PostDocumentAsync(body).ConfigureAwait(false);
            // A response with Created false is only logged and not thrown, so FlushAsync still
            // marks the document as reported.
            if (!result.Created)
            {
                AppLog.Info("fiscal", $"ФР: документ {body.ExternalId} сервер уже знал");
            }
        })
    {
    }

    internal FiscalDocumentReporter(FiscalJournal journal,
        Func<FiscalDocumentRequestDto, Task> send, Func<long>? nowMs = null)
    {
        _journal = journal;
        _send = send;
        // The default clock supplies the reportedAt timestamp passed to MarkReported.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Sends documents until the transport fails. Returns how many are left unsent.
    /// </summary>
    public async Task<int> FlushAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // The list is taken once under the mutex and sorted oldest first, so a break leaves
            // the newest entries for the next flush.
            var docs = _journal.Unreported();
            var left = docs.Count;
            foreach (var doc in docs)
            {
                try
                {
                    await _send(RequestOf(doc)).ConfigureAwait(false);
                }
                catch (ApiException decode) when (decode.Kind == ApiFailure.Decoding)
                {
                    AppLog.Warn("fiscal", "ФР: ответ сервера на документ " + doc.ExternalId + " не разобран: " + decode.Message);
                }
                catch (ApiException refused) when (IsRefusal(refused))
                {
                    AppLog.Warn("fiscal",
                        $"ФР: сервер не принял документ {doc.Kind} {doc.ExternalId}: {refused.Message}");
                }
                catch (ApiException)
                {
                    // Example: with 5 documents and a transport failure on the third, two are
                    // marked and the method returns 3.
                    break; // transport error - retry later
                }

                // Reached after a successful send or either of the two swallowed failures.
                _journal.MarkReported(doc.ExternalId, _nowMs());
                left--;
            }

            return left;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// A refusal that does NOT heal by itself. Retrying forever only grows the queue,
    /// so the record is marked reported and stops blocking the flush.
    /// </summary>
    internal static bool IsRefusal(ApiException ex)
    {
        // Example: 400 and 422 are refusals, while 401, 408, 429, any 5xx and a missing status are
        // not.
        if (ex.Status is { } status && status is >= 400 and < 500
            && status is not 401 and not 408 and not 429)
        {
            return !ex.IsUnauthorized;
        }

        return false;
    }

    internal static FiscalDocumentRequestDto RequestOf(FiscalIntent doc)
    {
        // A cash operation sends only its Amount as Cash, with no receipt fields and no request or
        // response bodies.
        if (FiscalShiftService.IsCashKind(doc.Kind))
        {
            return new FiscalDocumentRequestDto
            {
                ExternalId = doc.ExternalId,
                Kind = doc.Kind,
                ShiftId = doc.ShiftId,
                SerialNumber = doc.SerialNumber,
                Cash = doc.Amount,
                PrintedAt = IsoInstant(doc.CreatedAt),
                Note = doc.Note,
            };
        }

        var request = FiscatJson.ParseObject(doc.RequestJson);
        var (cash, nonCash) = SplitOf(doc);
        return new FiscalDocumentRequestDto
        {
            ExternalId = doc.ExternalId,
            Kind = doc.Kind,
            OrderId = doc.OrderId,
            ShiftId = doc.ShiftId,
            FdNumber = doc.FdNumber,
            Fpd = doc.Fpd,
            ShiftNumber = doc.FrShiftNumber,
            ReceiptNumber = doc.ReceiptNumber,
            Online = doc.Online,
            SerialNumber = doc.SerialNumber,
            ReceiptSum = doc.ReceiptSum,
            Cash = cash,
            NonCash = nonCash,
            Change = doc.Change,
            PrintedAt = IsoInstant(doc.CreatedAt),
            Note = doc.Note,
            Request = request is { Count: > 0 } ? request : null,
            Response = FiscatJson.ParseObject(doc.ResponseJson),
        };
    }

    /// <summary>
    /// The cash and non-cash parts as the document sent them to the register. Without a stored
    /// body (slimmed old records) the whole sum counts as cash.
    /// </summary>
    internal static (long? Cash, long? NonCash) SplitOf(FiscalIntent doc)
    {
        var request = FiscatJson.ParseObject(doc.RequestJson);
        // Example: ReceiptSum 1500 with no body gives (1500, 0), and a null ReceiptSum gives
        // (null, null).
        if (request is null) return (doc.ReceiptSum, doc.ReceiptSum is null ? null : 0);
        // A body that lacks either key reports that part as 0, not null.
        return (FiscatJson.Whole(request, "receiptCash") ?? 0, FiscatJson.Whole(request, "receiptNonCash") ?? 0);
    }

    internal static string IsoInstant(long epochMs)
    {
        var instant = DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime;
        // A whole second ends in "ssZ" with no fraction, and 250 ms adds ".250" before the Z.
        return instant.ToString(instant.Millisecond == 0 ? "yyyy-MM-dd'T'HH:mm:ss'Z'" : "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture);
    }
}
