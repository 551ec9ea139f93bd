namespace EldeVex.Core.Printing;

/// <summary>
/// Запись на диск с задержкой: правки, пришедшие одна за другой, уходят одной записью —
/// той, что застанет таймер. <see cref="Flush"/> пишет сразу, если запись ждала.
/// </summary>
internal sealed class DelayedSave(TimeSpan delay, Action save)
{
    private readonly Lock _gate = new();
    private bool _scheduled;

    public void Schedule()
    {
        lock (_gate)
        {
            if (_scheduled) return;
            _scheduled = true;
        }
        Task.Delay(delay).ContinueWith(_ =>
        {
            // Flush успел записать раньше таймера.
            if (Take()) save();
        }, TaskScheduler.Default);
    }

    /// <summary>Записать сейчас, на вызывающем потоке, если запись ждала.</summary>
    public void Flush()
    {
        if (Take()) save();
    }

    private bool Take()
    {
        lock (_gate)
        {
            var pending = _scheduled;
            _scheduled = false;
            return pending;
        }
    }
}
