/*
 * Turns an operation the server rejected for good into fixed display strings for one dialog row,
 * formatting date and amount once at construction.
 */
using EldeVex.Core.Formatting;
using EldeVex.Core.Offline;

namespace EldeVex.Features.Shell;

/// <summary>Одна строка диалога: операция, которую сервер отклонил навсегда.</summary>
public sealed class FailedOperationViewModel
{
    public FailedOperationViewModel(OutboxOperation op, string? note = null)
    {
        Id = op.Id;
        Kind = op.KindTitle;
        Title = op.Title;
        // A passed note overrides the operation's last error, and a fixed text is shown when both
        // are null.
        Error = note ?? op.LastError ?? "Сервер отказал без пояснения";
        When = RuFormat.DateTime(op.CreatedAt);
        Amount = op.Amount is { } sum ? Money.Rub(sum) : null;
    }

    public string Id { get; }
    public string Kind { get; }
    public string Title { get; }
    public string Error { get; }
    public string When { get; }
    public string? Amount { get; }
    public bool HasAmount => Amount is not null;
}
