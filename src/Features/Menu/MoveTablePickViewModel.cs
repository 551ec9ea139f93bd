/*
 * Builds the free-table picker once, in the constructor: the given tables are grouped by zone into
 * sections ordered by zone, and each section has a title, a count caption and options sorted by
 * table number. Picking an option marks it selected, awaits the supplied pick callback with its
 * table, and clears the mark when the callback finishes, even if it throws. Cancel only calls the
 * cancel callback. Later changes to the source tables do not reach the sections.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Features.Hall;

namespace EldeVex.Features.Menu;

/// <summary>Выбор стола для переноса заказа: свободные столы по зонам.</summary>
public sealed partial class MoveTablePickViewModel : ObservableObject
{
    private readonly Func<TableViewModel, Task> _onPick;
    private readonly Action _onCancel;

    public MoveTablePickViewModel(IEnumerable<TableViewModel> freeTables, Func<TableViewModel, Task> onPick, Action onCancel)
    {
        _onPick = onPick;
        _onCancel = onCancel;
        // Each group becomes one section, so a zone with no free tables gets no section at all;
        // Count is taken twice for the same group, once for the number and once for choosing the
        // plural form.
        Sections = freeTables
            .GroupBy(static t => t.Zone)
            .OrderBy(static g => g.Key)
            .Select(static g => new MoveTableSection(g.Key.Title(),
                $"{g.Count()} {Plural.Pick(g.Count(), "свободный", "свободных", "свободных")}",
                g.OrderBy(static t => t.Number).Select(static t => new MoveTableOptionViewModel(t)).ToList()))
            .ToList();
    }

    public IReadOnlyList<MoveTableSection> Sections { get; }

    /// <summary>
    /// True only when no free tables were passed in, so the view can show an empty state instead of
    /// sections.
    /// </summary>
    public bool IsEmpty => Sections.Count == 0;

    /// <summary>Один перенос за раз: пока он идёт, другой стол не выбирается.</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SelectTable(MoveTableOptionViewModel option)
    {
        // The mark is set before the await so the chosen option shows as busy while the move runs;
        // with concurrent executions off, the command cannot start again until this task
        // completes.
        option.IsSelected = true;
        try { await _onPick(option.Table); }
        finally { option.IsSelected = false; }
    }

    [RelayCommand]
    private void Cancel() => _onCancel();
}

/// <summary>Зона в выборе стола: название, сколько свободно и сами столы.</summary>
public sealed record MoveTableSection(string Title, string CountText, IReadOnlyList<MoveTableOptionViewModel> Options);
