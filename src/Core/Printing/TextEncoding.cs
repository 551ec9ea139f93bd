using System.Linq;

namespace EldeVex.Core.Printing;

/// <summary>
/// Character encoding for raw byte printing of Cyrillic text.
/// Combines an optional printer code page with the charset (CP866 or CP1251).
/// When no code page is set, the printer's own setting is used.
/// </summary>
public readonly record struct TextEncoding(
    int? CodePage,
    bool IsWin1251)
{
    /// <summary>Кодировка по умолчанию: CP866, страница 17.</summary>
    public static readonly TextEncoding Default = new(CodePage: 17, IsWin1251: false);

    /// <summary>Часто используемые страницы для CP866.</summary>
    public static readonly int[] CommonPages866 = [17, 7, 5, 34, 44, 53];

    /// <summary>Часто используемые страницы для CP1251 (WinCyrillic).</summary>
    public static readonly int[] CommonPages1251 = [6, 46, 16, 45];

    /// <summary>Уникальный отсортированный список страниц-кандидатов.</summary>
    public static readonly int[] CandidatePages = [.. CommonPages866.Concat(CommonPages1251).Distinct().Order()];

    /// <summary>Все страницы 0..63 для полного перебора.</summary>
    public static readonly int[] AllPages = [.. Enumerable.Range(0, 64)];

    /// <summary>CP866 (default) or CP1251 depending on this instance.</summary>
    public CyrillicEncoding Charset => IsWin1251 ? CyrillicEncoding.Cp1251 : CyrillicEncoding.Cp866;

    /// <summary>Human-readable label for display.</summary>
    public string Label => CodePage is int cp
        ? $"{Charset.Name} · стр. {cp}"
        : $"{Charset.Name} · как в принтере";
}
