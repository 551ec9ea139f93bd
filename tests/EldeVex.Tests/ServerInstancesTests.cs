/*
 * Tests how ServerInstances checks API addresses, reads a server's list of regional instances and
 * picks the address a device should switch to. NormalizeApiUrl trims, lowercases and drops a
 * default port and trailing slash. ParseResponse filters invalid rows and gives the current region
 * the main address, Merge appends built-ins, and ResolveAddress applies the rules on pairing,
 * custom addresses and regions.
 */
using EldeVex.Core.Services;
using Xunit;

namespace EldeVex.Tests;

public class ServerInstancesTests
{
    /// <summary>
    /// An address with a path, query or user info is rejected. Plain http passes only for localhost
    /// and only with allowLocal, and ftp fails even with allowLocal.
    /// </summary>
    [Theory]
    [InlineData(" HTTPS://Api.Example.com:443/ ", false, "https://api.example.com")]
    [InlineData("https://api.example.com:8443", false, "https://api.example.com:8443")]
    [InlineData("https://api.example.com/v1", false, null)]
    [InlineData("https://api.example.com/?x=1", false, null)]
    [InlineData("https://user@api.example.com", false, null)]
    [InlineData("http://api.example.com", true, null)]
    [InlineData("http://localhost:5080", true, "http://localhost:5080")]
    [InlineData("http://localhost:5080", false, null)]
    [InlineData("ftp://api.example.com", true, null)]
    public void NormalizeApiUrl_keeps_only_https_or_allowed_local_http(string raw, bool allowLocal, string? expected)
    {
        Assert.Equal(expected, ServerInstances.NormalizeApiUrl(raw, allowLocal));
    }

    [Fact]
    public void ParseResponse_validates_rows_and_gives_the_current_region_the_main_address()
    {
        // Of these rows only RU, the https UZ and TJ survive. The lowercase ru, nameless KZ, http
        // UZ, second RU and the bare 42 are dropped. Because TJ is current, its address is
        // replaced by the main one.
        const string json = """
            {"current":"TJ","instances":[
              {"code":"RU","name":"Россия","apiUrl":"https://ru.example"},
              {"code":"ru","name":"lower","apiUrl":"https://x.example"},
              {"code":"KZ","name":"","apiUrl":"https://kz.example"},
              {"code":"UZ","name":"Узбекистан","apiUrl":"http://uz.example"},
              {"code":"UZ","name":"Узбекистан","apiUrl":"https://uz.example"},
              {"code":"RU","name":"Дубль","apiUrl":"https://ru2.example"},
              {"code":"TJ","name":"Таджикистан","apiUrl":"https://ignored.example"},
              42
            ]}
            """;

        var list = ServerInstances.ParseResponse(json, false, "https://main.example/");

        Assert.Equal(["RU", "UZ", "TJ"], list.Select(i => i.Code));
        // The http UZ row comes first but is skipped, so the later https row with the same code is
        // kept.
        Assert.Equal("https://uz.example", list[1].ApiUrl);
        // The main address passed with a trailing slash comes back without it.
        Assert.Equal("https://main.example", list[2].ApiUrl);
        // Text that is not JSON, or instances that are not an array, give an empty list instead of
        // an exception.
        Assert.Empty(ServerInstances.ParseResponse("not json", false));
        Assert.Empty(ServerInstances.ParseResponse("""{"instances":{}}""", false));
    }

    [Fact]
    public void ParseResponse_falls_back_to_the_first_builtin_code_when_current_is_unusable()
    {
        // XX matches no row, so the main address goes to the first built-in code, here the only
        // row, RU.
        const string json = """{"current":"XX","instances":[{"code":"RU","name":"Россия","apiUrl":"https://ru.example"}]}""";
        var list = ServerInstances.ParseResponse(json, false, "https://main.example");
        Assert.Equal("https://main.example", Assert.Single(list).ApiUrl);
    }

    [Fact]
    public void Merge_appends_builtins_whose_code_and_address_are_new()
    {
        // KZ takes the address of the TJ built-in seen in the cases below, so TJ is not appended,
        // while RU, new in both code and address, is.
        var fromServer = new[] { new ServerInstance("KZ", "Казахстан", "https://api.tj-region.example") };
        var merged = ServerInstances.Merge(fromServer);
        Assert.Equal(["KZ", "RU"], merged.Select(i => i.Code));
        // An empty server list returns the BuiltIn instance itself, not a copy.
        Assert.Same(ServerInstances.BuiltIn, ServerInstances.Merge([]));
    }

    [Theory]
    // A paired device or a hand-entered address never moves.
    [InlineData("https://api.main.example", "TJ", true, false, "RU", null)]
    [InlineData("https://api.main.example", "TJ", false, true, "RU", null)]
    // An explicit code wins; an unknown code resolves to the main address.
    [InlineData("https://api.ru-region.example", "TJ", false, false, null, "https://api.tj-region.example")]
    [InlineData("https://api.ru-region.example", "ZZ", false, false, null, "https://api.main.example")]
    // Without a code the device region applies only while the address is the main one.
    [InlineData("https://api.main.example/", null, false, false, "tj", "https://api.tj-region.example")]
    [InlineData("https://api.ru-region.example", null, false, false, "TJ", null)]
    // Already there: no switch.
    [InlineData("https://api.tj-region.example", "TJ", false, false, null, null)]
    public void ResolveAddress_picks_the_region_to_switch_to(string current, string? code, bool paired, bool custom, string? region, string? expected)
    {
        // A null result means no switch. The region matches ignoring case, as tj shows, and the
        // main address matches with or without a trailing slash.
        var resolved = ServerInstances.ResolveAddress(ServerInstances.BuiltIn, current, "https://api.main.example",
            code, paired, custom, region);
        Assert.Equal(expected, resolved);
    }
}
