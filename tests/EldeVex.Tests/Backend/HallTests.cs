/*
 * Checks the hall screen, HallViewModel, over HttpTableService against the backend that Till
 * starts, and once over InMemoryTableService. The tests cover how tables are grouped by zone and
 * how their occupied and paid state is derived, and how taps and holds behave in and out of layout
 * editing. They also check which layout changes reach the server, and the offline path, where the
 * cached hall is shown and moves wait in the outbox.
 */
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Offline;
using EldeVex.Features.Hall;
using EldeVex.Services;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>The hall through HallViewModel over HttpTableService, as the shell joins them, against the backend stand-in.</summary>
public class HallTests
{
    /// <summary>
    /// Builds the view model the same way the shell does, with the cache, outbox and connectivity,
    /// so the offline paths are available.
    /// </summary>
    private static HallViewModel Hall(Till till) =>
        new(new HttpTableService(till.Tables, till.Cache, till.Outbox, till.Net), till.Settings);

    /// <summary>
    /// Each order is two lattes; the localId becomes the client request id, so two calls with
    /// different ids create separate orders.
    /// </summary>
    private static UpsertTableOrderRequestDto Order(string localId) => new()
    {
        ClientRequestId = localId,
        Items = [new UpsertTableOrderItemDto { DishId = "dish-latte", Quantity = 2 }],
    };

    [Fact]
    public Task The_hall_shows_its_tables_by_zone_with_their_state() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        // Tables 2 and 3 get orders; table 3 is then marked paid from the app, so only it reports
        // IsPaidFromApp.
        var order = await till.Tables.UpsertOrderAsync("tbl-2", Order("a"), default, "key-a");
        await till.Tables.UpsertOrderAsync("tbl-3", Order("b"), default, "key-b");
        using var guest = new HttpClient { BaseAddress = new Uri(till.Address) };
        (await guest.PostAsync("/stub/tables/tbl-3/app-payment", null)).EnsureSuccessStatusCode();
        var hall = Hall(till);
        var loads = new List<bool>();
        // The event's flag tells whether the tables came from the server; one successful load must
        // raise it exactly once with true.
        hall.TablesLoaded += (_, fromServer) => loads.Add(fromServer);

        await hall.LoadCommand.ExecuteAsync(null);

        Assert.Equal([true], loads);
        // Ten tables are loaded in all, while Tables shows only the selected zone: the eight hall
        // tables 1 to 8, the default zone.
        Assert.Equal(10, hall.AllTables.Count);
        Assert.Equal(Enumerable.Range(1, 8), hall.Tables.Select(t => t.Number));
        // Index 1 and index 2 are tables 2 and 3, the two with orders; only table 3 is paid from
        // the app.
        Assert.Equal([false, true, true, false], hall.Tables.Take(4).Select(t => t.IsOccupied));
        Assert.Equal([false, false, true, false], hall.Tables.Take(4).Select(t => t.IsPaidFromApp));
        Assert.Equal(order.Total, hall.Tables[1].Total);
        Assert.Equal((0.4, 0.2), (hall.Tables[1].NormalizedX, hall.Tables[1].NormalizedY));
        // The zone counts match the two orders, both on hall tables, with none on takeaway.
        Assert.Equal((2, 0), (hall.HallCount, hall.TakeawayCount));

        // Changing the zone refilters Tables at once, leaving the two takeaway tables, numbered 1
        // and 2 within their own zone.
        hall.SelectedZone = TableZone.Takeaway;

        Assert.Equal([1, 2], hall.Tables.Select(t => t.Number));
        Assert.All(hall.Tables, t => Assert.Equal(TableZone.Takeaway, t.Zone));
    });

    [Fact]
    public Task A_tap_opens_a_table_a_hold_pays_one_with_an_order_and_in_editing_a_tap_selects() => UiSession.RunAsync(async () =>
    {
        using var server = new TestServer();
        var hall = new HallViewModel(new InMemoryTableService(), server.Settings);
        await hall.LoadCommand.ExecuteAsync(null);
        var opened = new List<int>();
        var paying = new List<int>();
        hall.TableOpened += (_, t) => opened.Add(t.Number);
        hall.TablePaymentRequested += (_, t) => paying.Add(t.Number);

        // Outside editing, a tap opens table 1 and a hold on table 1 does nothing, since it has no
        // order. A hold on table 2, which has one, requests payment. Once editing is on, a tap
        // only selects table 3 and the hold on it raises nothing.
        hall.TapTable(hall.Tables[0]);
        hall.HoldTable(hall.Tables[0]);
        hall.HoldTable(hall.Tables[1]);
        hall.EditLayoutCommand.Execute(null);
        hall.TapTable(hall.Tables[2]);
        hall.HoldTable(hall.Tables[2]);

        Assert.Equal([1], opened);
        Assert.Equal([2], paying);
        Assert.Same(hall.Tables[2], hall.SelectedTable);
        Assert.True(hall.RemoveTableCommand.CanExecute(null));
        // Leaving edit mode clears the selection, which disables removal again.
        hall.EditLayoutCommand.Execute(null);
        Assert.Null(hall.SelectedTable);
        Assert.False(hall.RemoveTableCommand.CanExecute(null));
    });

    [Fact]
    public Task A_moved_added_or_removed_table_is_kept_by_the_backend() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        // Table 4 gets an open order so that the server will refuse to remove it further down.
        await till.Tables.UpsertOrderAsync("tbl-4", Order("a"), default, "key-a");
        var hall = Hall(till);
        await hall.LoadCommand.ExecuteAsync(null);

        var first = hall.Tables[0];
        (first.NormalizedX, first.NormalizedY) = (0.5, 0.45);
        // The move is saved even though edit mode is turned on only afterwards.
        await hall.MoveTableAsync(first);
        hall.EditLayoutCommand.Execute(null);
        // The added table gets number 9 from the server and is placed on the hall grid position
        // for number 9.
        await hall.AddTableCommand.ExecuteAsync(null);
        hall.TapTable(hall.Tables[1]);
        // Tables[1] is table 2, which has no order, so its removal succeeds.
        await hall.RemoveTableCommand.ExecuteAsync(null);
        // The server refuses to take away a table with an open order: it stays, and says why.
        hall.TapTable(hall.Tables.Single(t => t.Number == 4));
        await hall.RemoveTableCommand.ExecuteAsync(null);

        Assert.Contains("открыт заказ", hall.Notice);
        // A fresh view model on a service with only the API reads the layout back from the server
        // alone, proving the move, add and remove were stored there.
        var reloaded = new HallViewModel(new HttpTableService(till.Tables), till.Settings);
        await reloaded.LoadCommand.ExecuteAsync(null);
        Assert.Equal([1, 3, 4, 5, 6, 7, 8, 9], reloaded.Tables.Select(t => t.Number));
        Assert.Equal((0.5, 0.45), (reloaded.Tables[0].NormalizedX, reloaded.Tables[0].NormalizedY));
        Assert.Equal(TableLayout.GridPosition(9, TableZone.Hall), (reloaded.Tables[^1].NormalizedX, reloaded.Tables[^1].NormalizedY));
        // The first view model's list after its own edits must equal the server's, so local state
        // was not left out of step.
        Assert.Equal(hall.Tables.Select(t => t.Number), reloaded.Tables.Select(t => t.Number));
    });

    [Fact]
    public Task Offline_the_last_loaded_hall_comes_from_the_cache_and_a_move_waits_for_the_server() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        await Hall(till).LoadCommand.ExecuteAsync(null);
        // Flushing writes the loaded hall to the cache on disk, so the next view model can start
        // from it without a connection.
        await till.Cache.FlushAsync();
        till.Settings.ApiBaseUrl = Till.DeadAddress();

        // The program started again without a connection.
        var hall = Hall(till);
        // Refresh returns false when the server is unreachable; the hall still fills from the
        // cache and a notice is raised.
        Assert.False(await hall.RefreshFromServerAsync());
        Assert.Equal(Enumerable.Range(1, 8), hall.Tables.Select(t => t.Number));
        Assert.True(hall.HasNotice);

        var first = hall.Tables[0];
        (first.NormalizedX, first.NormalizedY) = (0.3, 0.7);
        await hall.MoveTableAsync(first);
        // The move is queued in the outbox as MoveTable instead of failing.
        Assert.True(till.Outbox.HasPendingOf(OutboxKind.MoveTable));
        // A table is added only with the server, which gives its number.
        await hall.AddTableCommand.ExecuteAsync(null);
        Assert.Contains("связ", hall.Notice);
        Assert.Equal(10, hall.AllTables.Count);

        till.Settings.ApiBaseUrl = till.Address;
        // Once the address is restored, flushing the outbox sends the queued move; the refresh
        // from the server then shows the new position.
        await till.Outbox.FlushAsync();
        Assert.True(await hall.RefreshFromServerAsync());
        Assert.Equal((0.3, 0.7), (hall.Tables[0].NormalizedX, hall.Tables[0].NormalizedY));
    });
}
