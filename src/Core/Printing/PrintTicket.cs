namespace EldeVex.Core.Printing;

/// <summary>Задание, поданное в очередь печати: по нему ждут итога.</summary>
public sealed class PrintTicket
{
    private readonly TaskCompletionSource<PrintOutcome> _done =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal PrintTicket(long id, string title)
    {
        Id = id;
        Title = title;
    }

    /// <summary>Номер задания в очереди, растёт с каждым заданием.</summary>
    public long Id { get; }

    public string Title { get; }

    /// <summary>Итог задания: напечатано, не напечатано или снято кассиром.</summary>
    public Task<PrintOutcome> Completion => _done.Task;

    internal bool Complete(PrintOutcome outcome) => _done.TrySetResult(outcome);
}
