using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace EldeVex.Core.Services;

/// <summary>
///     One server region. Immutable.
/// </summary>
/// <param name="Code">
///     Two-letter region code, uppercase (`RU`, `TJ`).
/// </param>
public sealed record ServerInstance(string Code, string Name, string ApiUrl);

public static class ServerInstances
{
    /// <summary>
    ///     The most regions a list may hold. Rows past it are dropped.
    /// </summary>
    public const int MaxEntries = 20;

    /// <summary>
    /// A longer trimmed name drops the row rather than being cut.
    /// </summary>
    public const int MaxNameLength = 60;

    /// <summary>
    /// This is checked on the trimmed address before parsing. A longer one is dropped, not
    /// shortened.
    /// </summary>
    private const int MaxUrlLength = 200;

    /// <summary>
    ///     Unlike the 20-cap this bounds the number of raw rows examined, malformed ones included, so an
    ///     unbounded server-supplied list is never scanned whole.
    /// </summary>
    private const int MaxRawEntries = 200;

    /// <summary>
    ///     The built-in regions, used when the server supplies none.
    /// </summary>
    public static IReadOnlyList<ServerInstance> BuiltIn { get; } =
    [
        new("RU", "Россия", "https://api.ru-region.example"),
        new("TJ", "Таджикистан", "https://api.tj-region.example"),
    ];

    /// <summary>
    ///     The built-in regions with the first one pointed at <paramref name="mainAddress" /> when it names
    ///     another address.
    /// </summary>
    public static IReadOnlyList<ServerInstance> BuiltInFor(string mainAddress)
    {
        var main = BuiltIn[0];
        // Casing, a trailing slash or a default port in mainAddress still count as the same
        // address here.
        if (SameAddress(main.ApiUrl, mainAddress))
        {
            return BuiltIn;
        }

        // Otherwise only the first region comes back, carrying the trimmed main address. The other
        // built-in regions are not in this list, and the address is not normalised.
        return [main with { ApiUrl = mainAddress.Trim().TrimEnd('/') }];
    }

    /// <summary>
    ///     Whether plain-HTTP local hosts are accepted.
    /// </summary>
    public static bool InsecureLocalAllowed => false;

    /// <summary>
    ///     Hosts accepted over plain HTTP when insecure local addresses are allowed.
    /// </summary>
    private static readonly HashSet<string> LocalHosts = new(StringComparer.Ordinal)
    {
        "localhost", "127.0.0.1", "10.0.2.2", "[::1]",
    };

    /// <summary>
    ///     Normalises a server address to scheme, host and non-default port.
    /// </summary>
    /// <param name="raw">
    ///     The address as supplied.
    /// </param>
    /// <param name="allowInsecureLocal">
    ///     Whether a plain-HTTP address on one of the local hosts is kept.
    /// </param>
    /// <returns>
    ///     The normalised absolute URL, or null for an address that is dropped.
    /// </returns>
    public static string? NormalizeApiUrl(string? raw, bool allowInsecureLocal)
    {
        if (raw == null)
        {
            return null;
        }

        var trimmed = raw.Trim();
        if (trimmed.Length == 0 || trimmed.Length > MaxUrlLength)
        {
            return null;
        }

        // These are rejected before parsing because Uri would split a query or fragment off rather
        // than fail. Such an address is dropped, not stripped.
        if (trimmed.Contains('?') || trimmed.Contains('#'))
        {
            return null;
        }

        // Relative input and any user-info part drop the address.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0)
        {
            return null;
        }

        // An address that declares a path gets dropped rather than truncated.
        if (uri.AbsolutePath is not ("/" or ""))
        {
            return null;
        }

        var host = HostOf(uri);
        if (host.Length == 0)
        {
            return null;
        }

        // A non-default port is kept; a default one is left out.
        var port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture);

        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return "https://" + host + port;
        }

        // Plain HTTP survives only with the flag on and a host in LocalHosts. The IPv6 entry
        // matches because HostOf keeps the brackets. Every other scheme gives null.
        if (uri.Scheme == Uri.UriSchemeHttp && allowInsecureLocal && LocalHosts.Contains(host))
        {
            return "http://" + host + port;
        }

        return null;
    }

    /// <summary>
    ///     Keeps the well-formed rows. Never throws and never fails the call.
    /// </summary>
    /// <param name="selfCode">
    ///     The code of the row that takes <paramref name="selfAddress" /> instead of its own URL.
    /// </param>
    /// <param name="selfAddress">
    ///     The own address. Required before <paramref name="selfCode" /> is used.
    /// </param>
    public static IReadOnlyList<ServerInstance> Validate(
        IEnumerable<(string? Code, string? Name, string? ApiUrl)> entries,
        bool allowInsecureLocal,
        string? selfCode = null,
        string? selfAddress = null)
    {
        var instances = new List<ServerInstance>();
        var codes = new HashSet<string>(StringComparer.Ordinal);
        var scanned = 0;

        foreach (var (rawCode, rawName, rawUrl) in entries)
        {
            // This is checked before counting, so rows after the twentieth kept one are never
            // examined.
            if (instances.Count >= MaxEntries)
            {
                break;
            }

            // This counts every row, skipped ones too. The 201st row ends the loop even when fewer
            // than 20 rows were kept.
            if (++scanned > MaxRawEntries)
            {
                break;
            }

            var code = rawCode?.Trim();
            var name = rawName?.Trim();
            // The code is trimmed but not upper-cased, so a lower-case code such as "ru" drops the
            // row.
            if (!IsCode(code) || name == null)
            {
                continue;
            }

            if (name.Length is 0 or > MaxNameLength)
            {
                continue;
            }

            string? url;
            // The self row takes the own address whatever its raw URL says, even a missing one.
            // That address is trimmed and loses trailing slashes but is not normalised. Without a
            // selfAddress the code gets no special treatment.
            if (selfAddress != null && string.Equals(code, selfCode, StringComparison.Ordinal))
            {
                // The own address without a trailing slash.
                url = selfAddress.Trim().TrimEnd('/');
            }
            else
            {
                url = NormalizeApiUrl(rawUrl, allowInsecureLocal);
            }

            // This runs before the duplicate check, so a row with a bad URL does not reserve its
            // code, and a later valid row for that code still counts.
            if (url == null)
            {
                continue;
            }

            // A second row for a code already on the list is dropped, not merged: whichever URL came
            // first stands.
            if (!codes.Add(code))
            {
                continue;
            }

            instances.Add(new ServerInstance(code, name, url));
        }

        return instances;
    }

    /// <summary>
    ///     Reads the server's region list. When <c>current</c> names a valid code that survives
    ///     validation, that row takes <paramref name="mainAddress" />; otherwise the first built-in code
    ///     does. An empty or malformed response gives an empty list.
    /// </summary>
    public static IReadOnlyList<ServerInstance> ParseResponse(string json, bool allowInsecureLocal,
        string? mainAddress = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("instances", out var instances) ||
                instances.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            // The rows are materialised because Validate may run over them twice. Non-object items
            // become all-null rows that Validate skips, but they still count toward the 200-row
            // limit.
            var rows = instances.EnumerateArray()
                .Take(MaxRawEntries)
                .Select(item => item.ValueKind != JsonValueKind.Object
                    ? (Code: null, Name: null, ApiUrl: null)
                    : (Code: StringProperty(item, "code"), Name: StringProperty(item, "name"),
                        ApiUrl: StringProperty(item, "apiUrl")))
                .ToList();

            // current must already be two uppercase letters. It is trimmed but not upper-cased.
            var current = StringProperty(root, "current")?.Trim();
            if (IsCode(current))
            {
                var validated = Validate(rows, allowInsecureLocal, selfCode: current, selfAddress: mainAddress);
                // The current row can vanish in validation, for example through a bad name, or a
                // bad URL when mainAddress is null. Then the list is rebuilt with the first
                // built-in code as self.
                if (FindByCode(validated, current) != null)
                {
                    return validated;
                }
            }

            return Validate(rows, allowInsecureLocal, selfCode: BuiltIn[0].Code,
                selfAddress: mainAddress);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    ///     The server's regions followed by each built-in one whose code and address are not already
    ///     listed; <see cref="BuiltIn" /> alone when the server supplied none.
    /// </summary>
    public static IReadOnlyList<ServerInstance> Merge(IReadOnlyList<ServerInstance> fromServer,
        IReadOnlyList<ServerInstance>? builtIn = null)
    {
        builtIn ??= BuiltIn;
        // An empty server list returns builtIn itself, not a copy.
        if (fromServer.Count == 0)
        {
            return builtIn;
        }

        var merged = new List<ServerInstance>(fromServer);
        foreach (var entry in builtIn)
        {
            // A built-in region is skipped when either its code or its address is already listed.
            if (!merged.Exists(known => known.Code == entry.Code || SameAddress(known.ApiUrl, entry.ApiUrl)))
            {
                merged.Add(entry);
            }
        }

        return merged;
    }

    /// <summary>
    ///     Two addresses naming one API.
    /// </summary>
    public static bool SameAddress(string? left, string? right)
    {
        var leftKey = CompareKey(left);
        var rightKey = CompareKey(right);
        // An address that does not parse as absolute http or https never matches, not even itself,
        // so two nulls compare unequal.
        return (leftKey != null) && (rightKey != null) && string.Equals(leftKey, rightKey, StringComparison.Ordinal);
    }

    public static ServerInstance? FindByAddress(IReadOnlyList<ServerInstance> instances, string? address)
    {
        foreach (var instance in instances)
        {
            if (SameAddress(instance.ApiUrl, address))
            {
                return instance;
            }
        }

        return null;
    }

    public static ServerInstance? FindByCode(IReadOnlyList<ServerInstance> instances, string? code)
    {
        foreach (var instance in instances)
        {
            // The comparison is ordinal and case-sensitive, and the first matching row wins.
            if (string.Equals(instance.Code, code, StringComparison.Ordinal))
            {
                return instance;
            }
        }

        return null;
    }

    /// <summary>
    ///     Picks the address this device should switch to. A paired device or a custom address never
    ///     moves to a regional endpoint on its own.
    /// </summary>
    /// <param name="explicitCode">
    ///     The region code explicitly requested, or null.
    /// </param>
    /// <param name="isPaired">
    ///     Whether the device is paired.
    /// </param>
    /// <param name="addressIsCustom">
    ///     Whether the stored address was entered by hand.
    /// </param>
    /// <param name="regionCode">
    ///     The device region.
    /// </param>
    /// <returns>
    ///     The address to switch to, or null to leave the current home alone.
    /// </returns>
    public static string? ResolveAddress(IReadOnlyList<ServerInstance> instances,
        string? currentAddress,
        string mainAddress, string? explicitCode, bool isPaired, bool addressIsCustom, string? regionCode)
    {
        if (isPaired || addressIsCustom)
        {
            return null;
        }

        // An explicit code, otherwise the device region only while the stored address is the main one.
        string? resolved;
        // An explicit code wins even when the stored address is not the main one. An unknown code
        // resolves to the main address through HomeAddress.
        if (explicitCode != null)
        {
            resolved = HomeAddress(instances, explicitCode, mainAddress);
        }
        else if (SameAddress(currentAddress, mainAddress))
        {
            // The region code is upper-cased here because row codes are uppercase and FindByCode
            // compares case-sensitively.
            resolved = FindByCode(instances, regionCode?.Trim().ToUpperInvariant())?.ApiUrl;
        }
        else
        {
            return null;
        }

        // The result is null when the resolved address already is the current one, so no switch is
        // reported. A null currentAddress never matches, so any resolved address is returned.
        return resolved != null && !SameAddress(resolved, currentAddress) ? resolved : null;
    }

    /// <summary>
    ///     The address of the row <paramref name="explicitCode" /> names, or the main address when the
    ///     list contains no such row.
    /// </summary>
    public static string HomeAddress(IReadOnlyList<ServerInstance> instances, string explicitCode, string mainAddress) =>
        FindByCode(instances, explicitCode)?.ApiUrl ?? mainAddress.Trim().TrimEnd('/');

    /// <summary>
    ///     The two-letter region of the current culture. Null when the culture names no region.
    /// </summary>
    public static string? DeviceRegion()
    {
        try
        {
            var country = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant();
            return IsCode(country) ? country : null;
        }
        catch (ArgumentException)
        {
            // RegionInfo can throw ArgumentException for some cultures, and that counts as no
            // region.
            return null;
        }
    }

    /// <summary>
    ///     Exactly two ASCII uppercase letters.
    /// </summary>
    private static bool IsCode([NotNullWhen(true)] string? code) =>
        code is { Length: 2 } && char.IsAsciiLetterUpper(code[0]) && char.IsAsciiLetterUpper(code[1]);

#region JSON parsing

    /// <summary>
    ///     A row's <c>code</c>, <c>name</c> or <c>apiUrl</c>, <c>null</c> when the value is not a string.
    /// </summary>
    internal static string? StringProperty(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

#endregion

#region URL comparison

    /// <summary>
    ///     The host in IDN form, lower-cased; an IPv6 host keeps its brackets.
    /// </summary>
    private static string HostOf(Uri uri) =>
        (uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost).ToLowerInvariant();

    /// <summary>
    ///     Scheme, user info, host, port, path without a trailing slash, and query.
    /// </summary>
    private static string? CompareKey(string? address)
    {
        if (string.IsNullOrWhiteSpace(address) || !Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // The effective port is used, so a default port and an explicit one compare equal.
        var port = uri.Port.ToString(CultureInfo.InvariantCulture);
        return $"{uri.Scheme}://{uri.UserInfo}@{HostOf(uri)}:{port}{uri.AbsolutePath.TrimEnd('/')}{uri.Query}";
    }

#endregion
}
