using System.Text;

namespace EldeVex.Core.Printing;

/// <summary>
/// Однобайтовая кириллица для принтеров и терминала: CP866 (DOS) или CP1251 (Windows).
/// Кодовые страницы берутся у <see cref="CodePagesEncodingProvider"/>, без глобальной регистрации.
/// </summary>
public sealed class CyrillicEncoding
{
    /// <summary>CP866, кириллица DOS — кодировка большинства чековых принтеров.</summary>
    public static readonly CyrillicEncoding Cp866 = new("CP866", 866);

    /// <summary>CP1251, кириллица Windows.</summary>
    public static readonly CyrillicEncoding Cp1251 = new("CP1251", 1251);

    readonly Encoding _encoding;

    CyrillicEncoding(string name, int codePage)
    {
        Name = name;
        // Unmappable characters become '?' both ways, so a stray symbol never stops a print.
        _encoding = CodePagesEncodingProvider.Instance.GetEncoding(codePage, EncoderFallback.ReplacementFallback,
            DecoderFallback.ReplacementFallback)!;
    }

    /// <summary>Название для подписи в настройках.</summary>
    public string Name { get; }

    public byte[] GetBytes(string text) => _encoding.GetBytes(text);

    public string GetString(ReadOnlySpan<byte> bytes) => _encoding.GetString(bytes);
}
