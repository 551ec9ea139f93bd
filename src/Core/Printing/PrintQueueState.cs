namespace EldeVex.Core.Printing;

/// <summary>
/// Снимок очереди печати для баннера и выхода из программы.
/// </summary>
/// <param name="Pending">Заданий, которые ещё не закончились.</param>
/// <param name="Waiting">Из них ждут повтора у принтеров, которые не отвечают.</param>
/// <param name="Failures">Неудачных попыток подряд у самого упрямого из этих принтеров.</param>
/// <param name="Error">Последняя ошибка такого принтера.</param>
/// <param name="Printers">Названия принтеров, которые не отвечают.</param>
public sealed record PrintQueueState(
    int Pending, int Waiting, int Failures, string? Error, IReadOnlyList<string> Printers)
{
    public static readonly PrintQueueState Idle = new(0, 0, 0, null, []);
}
