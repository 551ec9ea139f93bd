using System.Text;

namespace EldeVex.Core.Printing;

/// <summary>
/// Кодировки кириллицы, которые понимают кассовые принтеры: PC866 (DOS) и Windows-1251.
/// Знак, которого нет в таблице, печатается похожим (× → x, «» → ", — → -), а если
/// похожего нет — вопросом.
/// </summary>
public sealed class CyrillicEncoding
{
    public static readonly CyrillicEncoding Cp866 = new(866, "PC866");
    public static readonly CyrillicEncoding Cp1251 = new(1251, "Windows-1251");

    private readonly Encoding _encoding;

    private CyrillicEncoding(int codePage, string name)
    {
        Name = name;
        _encoding = CodePagesEncodingProvider.Instance.GetEncoding(
                        codePage, new Lookalike(), DecoderFallback.ReplacementFallback)
                    ?? throw new InvalidOperationException($"Кодировка {codePage} недоступна");
    }

    /// <summary>Название, как его видит кассир в настройках принтера.</summary>
    public string Name { get; }

    public byte[] GetBytes(string text) => _encoding.GetBytes(text);

    public string GetString(byte[] bytes) => _encoding.GetString(bytes);

    public string GetString(ReadOnlySpan<byte> bytes) => _encoding.GetString(bytes);

    /// <summary>Замены для знаков, которых нет в кодовой таблице.</summary>
    private static string Substitute(char c) => c switch
    {
        '×' => "x",
        '—' or '–' or '−' or '‑' => "-",
        '«' or '»' or '„' or '“' or '”' => "\"",
        '‘' or '’' => "'",
        '…' => "...",
        '\u00A0' or '\u202F' or '\u2009' => " ",
        '₽' => "р.",
        '№' => "N",
        '·' or '•' => "*",
        _ => "?",
    };

    private sealed class Lookalike : EncoderFallback
    {
        public override int MaxCharCount => 3;

        public override EncoderFallbackBuffer CreateFallbackBuffer() => new Buffer();

        private sealed class Buffer : EncoderFallbackBuffer
        {
            private string _text = string.Empty;
            private int _next;

            public override int Remaining => _text.Length - _next;

            public override bool Fallback(char unknown, int index)
            {
                _text = Substitute(unknown);
                _next = 0;
                return true;
            }

            public override bool Fallback(char high, char low, int index)
            {
                _text = "?";
                _next = 0;
                return true;
            }

            public override char GetNextChar() => _next < _text.Length ? _text[_next++] : '\0';

            public override bool MovePrevious()
            {
                if (_next == 0) return false;
                _next--;
                return true;
            }

            public override void Reset()
            {
                _text = string.Empty;
                _next = 0;
            }
        }
    }
}
