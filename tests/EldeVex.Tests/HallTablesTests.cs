using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Services;
using Xunit;

namespace EldeVex.Tests;

public class HallTablesTests
{
    [Fact]
    public async Task Tables_load_from_the_server_and_from_the_cache_while_it_is_out_of_reach()
    {
        using var server = new TestServer
        {
            Answer = _ => TestServer.Json(200, """
                {"results":[
                  {"id":"t1","number":"1","zone":"hall","is_active":true,"position_x":0.3,"position_y":0.4},
                  {"id":"t2","number":"2","zone":"takeaway","is_active":true,"position_x":0.6,"position_y":0.7}]}
                """),
        };
        var cache = new LocalCache(Path.Combine(server.Folder, "cache"));
        var tables = new HttpTableService(new TablesApi(server.Client), cache, null, server.Net);

        var online = await tables.LoadAllAsync();
        await cache.FlushAsync();
        server.Answer = TestServer.Unreachable;
        var offline = await tables.LoadAllAsync();

        Assert.Equal(2, offline.Count);
        Assert.True(tables.LastLoadFromCache);
        Assert.Equal(online.Select(t => (t.ServerId, t.Number, t.Zone)), offline.Select(t => (t.ServerId, t.Number, t.Zone)));
        Assert.Equal(TableZone.Takeaway, offline[1].Zone);

        var empty = new HttpTableService(new TablesApi(server.Client), new LocalCache(Path.Combine(server.Folder, "none")));
        await Assert.ThrowsAsync<ApiException>(() => empty.LoadAllAsync());
    }
}
