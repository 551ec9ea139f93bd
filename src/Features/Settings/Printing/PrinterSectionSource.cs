using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.Settings.Printing;

/// <summary>
/// Откуда редактор принтера берёт разделы меню: варианты для чипов, справочник заведения
/// и создание нового раздела в админке (null — касса создавать разделы не умеет).
/// </summary>
public sealed record PrinterSectionSource(
    Func<IEnumerable<string>> Choices,
    Func<IReadOnlyList<MenuSectionDto>> Directory,
    Func<string, Task<string>>? Create);
