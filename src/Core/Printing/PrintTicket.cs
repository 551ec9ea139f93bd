namespace EldeVex.Core.Printing;

/// <summary>Лист в очереди печати: номер задания и исход, который наступит, когда лист выйдет или не выйдет.</summary>
public sealed class PrintTicket
{
    private readonly TaskCompletionSource<PrintOutcome> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PrintTicket(long id) => Id = id;

    public long Id { get; }

    public Task<PrintOutcome> Completion => _done.Task;

    /// <summary>Only the first outcome counts; later ones are ignored.</summary>
    public void Complete(PrintOutcome outcome) => _done.TrySetResult(outcome);
}
