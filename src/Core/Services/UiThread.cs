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

    /// <summary>
    /// Dispatcher.UIThread always exists, so a running Avalonia application is what tells that the
    /// dispatcher is set up. Without one, IsCurrent is true and Post runs actions on the caller's
    /// thread.
    /// </summary>
    private static bool HasDispatcher => Avalonia.Application.Current is not null;
}
