namespace EldeVex.Core.Fiscal;

/// <summary>The per-process mutex held around a physical device call.</summary>
public sealed class FiscalGate
{
    /// <summary>
    /// One permit and no reentrancy: calling ExclusiveAsync again from inside block waits forever.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    /// <summary>Runs <paramref name="block"/> holding the device.</summary>
    public async Task<T> ExclusiveAsync<T>(Func<Task<T>> block)
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            return await block().ConfigureAwait(false);
        }
        finally
        {
            _mutex.Release();
        }
    }
}
