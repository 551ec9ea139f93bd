namespace EldeVex.Services;

/// <summary>
/// Юридическая шапка заведения для текстового чека (название организации, ИНН, адрес,
/// банк) — строками, готовыми к печати. Пусто, пока шапка не получена.
/// </summary>
public static class ReceiptHeaderCache
{
    private static volatile IReadOnlyList<string> _lines = [];

    /// <summary>Строки шапки; список заменяется целиком, так что читатель видит целый снимок.</summary>
    public static IReadOnlyList<string> Lines
    {
        get => _lines;
        set => _lines = [.. value.Where(line => !string.IsNullOrWhiteSpace(line))];
    }
}
