using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Профиль подключения фискального регистратора по TCP.
/// </summary>
public sealed partial record FiscalDeviceProfile
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    /// <summary>
    /// A JSON document without "port" leaves the initializer value, DefaultPort.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; init; } = DefaultPort;

    /// <summary>Открывать денежный ящик через сам ФР.</summary>
    [JsonPropertyName("drawerOnFr")]
    public bool DrawerOnFr { get; init; }

    /// <summary>
    /// A missing "enabled" keeps the profile on.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Not serialized; the invariant culture keeps group separators out of the port, and a
    /// bracketed IPv6 host from ParseAddress gives e.g. "[::1]:8002".
    /// </summary>
    [JsonIgnore]
    public string Address => Host + ":" + Port.ToString(CultureInfo.InvariantCulture);

    public const int DefaultPort = 8002;

    /// <summary>
    /// Адрес из ввода: «ip[:порт]», «[IPv6]» или «[IPv6]:порт», хостнейм,
    /// возможно со схемой http://. То, что прошло, возвращается в канонической форме.
    /// null — адрес не распознан.
    /// </summary>
    public static ParsedAddress? ParseAddress(string? input)
    {
        var text = (input ?? string.Empty).Trim();
        if (text.Length == 0 || text.Any(char.IsWhiteSpace))
        {
            return null;
        }

        var scheme = SchemePrefix().Match(text);
        if (scheme.Success)
        {
            if (!string.Equals(scheme.Value, "http://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            text = text[scheme.Value.Length..];
        }

        text = Before(Before(Before(text, '/'), '?'), '#');
        if (text.Length == 0 || text.Contains('@'))
        {
            return null;
        }

        string hostText;
        int port;
        // More than one colon outside brackets, as in a bare "::1", is rejected below.
        var colons = text.Count(c => c == ':');
        if (text.StartsWith('['))
        {
            var closing = text.IndexOf(']');
            if (closing < 0)
            {
                return null;
            }
            // hostText keeps the brackets; the tail must be empty or ":port", so "[::1]x" fails.
            hostText = text[..(closing + 1)];
            var tail = text[(closing + 1)..];
            if (tail.Length == 0)
            {
                port = DefaultPort;
            }
            else
            {
                if (tail.StartsWith(':')
                    && ParsePort(tail[1..]) is { } bracketed)
                {
                    port = bracketed;
                }
                else
                {
                    return null;
                }
            }
        }
        else if (colons == 0)
        {
            hostText = text;
            port = DefaultPort;
        }
        else if (colons == 1)
        {
            // "host:" fails ParsePort, and ":80" leaves an empty host that is rejected just below.
            hostText = Before(text, ':');
            if (ParsePort(text[(text.IndexOf(':') + 1)..]) is { } onePort)
            {
                port = onePort;
            }
            else
            {
                return null;
            }
        }
        else
        {
            return null;
        }

        if (hostText.Length == 0)
        {
            return null;
        }

        // Только цифры и точки — это IPv4 или его опечатка: опечатку не
        // принимаем за хостнейм.
        if (hostText.All(c => c is (>= '0' and <= '9') or '.') && !IsIpv4(hostText))
        {
            return null;
        }

        if (hostText.StartsWith('['))
        {
            var inner = hostText[1..^1];
            return System.Net.IPAddress.TryParse(inner, out var v6)
                && v6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? new ParsedAddress(hostText, port)
                : null;
        }

        var canonical = CanonicalHost(hostText);
        return canonical is null ? null : new ParsedAddress(canonical, port);
    }

    /// <summary>
    /// Хост в ASCII-форме (Punycode) нижним регистром; null — не DNS-имя и не IPv4.
    /// </summary>
    private static string? CanonicalHost(string host)
    {
        try
        {
            // IdnMapping converts Unicode labels to Punycode and throws ArgumentException on
            // invalid names, which the catch turns into null.
            var ascii = new IdnMapping().GetAscii(host).ToLowerInvariant();
            var hostType = Uri.CheckHostName(ascii);
            return hostType is UriHostNameType.Dns or UriHostNameType.IPv4 ? ascii : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Capping at five ASCII digits keeps int.Parse from overflowing; "0" and "65536" yield null.
    /// </summary>
    private static int? ParsePort(string text) =>
        text.Length is > 0 and <= 5 && text.All(c => c is >= '0' and <= '9')
            && int.Parse(text, CultureInfo.InvariantCulture) is >= 1 and <= 65535 and var port
                ? port
                : null;

    private static bool IsIpv4(string text)
    {
        // Callers pass only digits and dots, so int.Parse cannot throw; "1..2.3" fails on the
        // empty part, "01" on the leading zero.
        var parts = text.Split('.');
        return parts.Length == 4 && parts.All(p =>
            p.Length is > 0 and <= 3
            && (p.Length == 1 || p[0] != '0')
            && int.Parse(p, CultureInfo.InvariantCulture) <= 255);
    }

    private static string Before(string text, char separator)
    {
        var position = text.IndexOf(separator);
        return position < 0 ? text : text[..position];
    }

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9+.-]*://")]
    private static partial Regex SchemePrefix();

    /// <summary>Распознанный и канонизированный адрес: хост без порта (IPv6 — в скобках).</summary>
    public sealed record ParsedAddress(string Host, int Port);
}
