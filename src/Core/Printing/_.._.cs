/*
 * Holds plain settable data: string-keyed timestamps and PrintedTicket entries, plus one timestamp
 * with a list of titles.
 */
using System;
using System.Collections.Generic;

namespace EldeVex.Core.Printing;

public sealed class TicketLedgerFile
{
    /// <summary>
    /// Each collection starts empty, so lookups and additions work before any assignment.
    /// </summary>
    public Dictionary<string, DateTimeOffset> Declined { get; set; } = new();
    public Dictionary<string, DateTimeOffset> Printed { get; set; } = new();
    public Dictionary<string, PrintedTicket> PrintedOn { get; set; } = new();
}

public sealed class UnfinishedPrintsFile
{
    public DateTimeOffset At { get; set; }
    public List<string> Titles { get; set; } = new();
}
