namespace EldeVex.Core.Networking;

/// <summary>Адреса, которые строятся из адреса сервера.</summary>
public static class ApiConfig
{
    /// <summary>
    /// Realtime socket of the device: ws(s) on the same host as the API (https gives wss), the
    /// base path kept, the device key as the <c>key</c> query parameter.
    /// </summary>
    public static Uri WebSocketUrl(Uri baseUri, string deviceKey)
    {
        if (string.IsNullOrWhiteSpace(deviceKey))
            throw new ArgumentException("нет ключа устройства", nameof(deviceKey));
        var builder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = baseUri.AbsolutePath.TrimEnd('/') + "/ws/cashier/",
            Query = "key=" + Uri.EscapeDataString(deviceKey),
            Fragment = string.Empty,
        };
        // UriBuilder keeps an explicit port and drops the default one of the old scheme.
        if (baseUri.IsDefaultPort) builder.Port = -1;
        return builder.Uri;
    }
}
