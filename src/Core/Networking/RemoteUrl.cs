namespace EldeVex.Core.Networking;

/// <summary>Адреса картинок из ответов сервера: абсолютные как есть, относительные — от адреса сервера.</summary>
public static class RemoteUrl
{
    /// <summary>
    /// "https://cdn/x.png" stays as it is; "/media/x.png" with the base "https://h/api" gives
    /// "https://h/media/x.png". A blank address, or a relative one without a usable base, gives null.
    /// </summary>
    public static Uri? Resolve(string? url, string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https")
            return absolute;
        if (!Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var root)) return null;
        return Uri.TryCreate(root, url.Trim(), out var resolved) ? resolved : null;
    }
}
