/*
 * Plain data types with no behavior: a title list with a timestamp, a profile paired with a
 * ticket, and a drawer flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace EldeVex.Core.Printing;

public sealed class UnfinishedPrintsFile
{
    /// <summary>
    /// Starts as an empty list, so it is never null unless a caller sets it to null.
    /// </summary>
    public List<string> Titles { get; set; } = new();

    public DateTimeOffset At { get; set; }
}

public sealed record SubmittedJob(
    PrinterProfile Profile,
    PrintTicket Ticket);

public sealed record FiscalPrint(
    bool KickDrawer);
