using EldeVex.Core.Printing;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.Settings.Printing;

/// <summary>Сверка разделов принтера со справочником заведения.</summary>
public static class PrinterSections
{
    /// <summary>
    /// Выбранные разделы, которых нет в справочнике. Пока справочник не загружен (пуст),
    /// сверять не с чем, и таких нет.
    /// </summary>
    public static List<string> LocalOnly(List<string> names, IReadOnlyList<MenuSectionDto> directory)
        => directory.Count == 0
            ? []
            : names.Where(name => !directory.Any(section => Same(section.Title, name))).ToList();

    /// <summary>Имена после создания разделов: старое имя заменяется новым, повторы схлопываются.</summary>
    public static IEnumerable<string> ApplyRenames(List<string> names, Dictionary<string, string> renames)
        => PrinterProfileStore.Renamed(names, renames);

    private static bool Same(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.CurrentCultureIgnoreCase);
}
