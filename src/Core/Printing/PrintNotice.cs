using EldeVex.Core.Formatting;

namespace EldeVex.Core.Printing;

/// <summary>Что сказать кассиру об очереди печати. <see cref="Urgent"/> — нужен его ответ.</summary>
public sealed record PrintNotice(string Text, bool Urgent)
{
    /// <summary>После стольких неудач подряд принтер считается застрявшим, а не моргнувшим.</summary>
    private const int StuckAfter = 2;

    private const int TitlesShown = 5;

    /// <summary>Баннер над залом; null — показывать нечего.</summary>
    public static PrintNotice? Of(PrintQueueState state)
    {
        if (state.Waiting == 0) return null;
        var printers = PrinterNames(state.Printers);
        var many = state.Printers.Count > 1;
        var count = $"{state.Waiting} {Sheets(state.Waiting)}";
        return state.Failures < StuckAfter
            ? new PrintNotice($"{printers} {(many ? "не ответили" : "не ответил")} — повторяем печать ({count})", false)
            : new PrintNotice($"{printers} {(many ? "не печатают" : "не печатает")}: {state.Error?.TrimEnd('.')}. Ждут печати: {count}", true);
    }

    /// <summary>Касса закрывается, а в очереди остались листы; null — выходить можно.</summary>
    public static PrintNotice? BeforeExit(PrintQueueState state) =>
        state.Pending == 0 ? null : new PrintNotice(
            $"В очереди печати {state.Pending} {Sheets(state.Pending)}: если закрыть кассу сейчас, "
            + "они не напечатаются. Закройте ещё раз, чтобы выйти без них.", true);

    /// <summary>
    /// Листы, которые прошлый запуск так и не напечатал; null — таких нет.
    /// </summary>
    public static string? AfterRestart(UnfinishedPrintsFile? unfinished)
    {
        if (unfinished is null || unfinished.Titles.Count == 0) return null;
        var titles = unfinished.Titles;
        var shown = string.Join("; ", titles.Take(TitlesShown));
        if (titles.Count > TitlesShown) shown += $" и ещё {titles.Count - TitlesShown}";
        return $"До перезапуска кассы ({RuFormat.DateTime(unfinished.At)}) не напечатано "
            + $"{titles.Count} {Sheets(titles.Count)}: {shown}. Проверьте эти заказы.";
    }

    private static string Sheets(int count) => Plural.Pick(count, "лист", "листа", "листов");

    private static string PrinterNames(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "Принтер",
        1 => $"Принтер «{names[0]}»",
        _ => "Принтеры " + string.Join(", ", names.Select(n => $"«{n}»")),
    };
}
