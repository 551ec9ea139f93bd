using Avalonia.Threading;

namespace EldeVex.Core.Services;

/// <summary>
/// Единый хелпер для UI-потока.
/// </summary>
public static class UiThread
{
    /// <summary>Мы уже на UI-потоке (или диспетчер не инициализирован)?</summary>
    public static bool IsCurrent => !HasDispatcher || Dispatcher.UIThread.CheckAccess();

    /// <summary>Выполняет действие на UI-потоке; если мы уже на нём — синхронно.</summary>
    public static void Post(Action action)
    {
        // On the UI thread the action has finished when Post returns; otherwise it is only queued.
        if (IsCurrent) action();
        else Dispatcher.UIThread.Post(action);
    }

    private static bool HasDispatcher
    {
        get
        {
            // If this throws, IsCurrent is true and Post runs actions on the caller's thread.
            try { return Dispatcher.UIThread != null; }
            catch { return false; }
        }
    }
}
