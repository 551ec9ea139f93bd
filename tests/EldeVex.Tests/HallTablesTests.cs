/*
 * Covers the hall's tables at three levels: loading through HttpTableService with a local cache to
 * fall back on, the pure layout math of TableLayout, and the hall view rendered headless under
 * Avalonia. The loading test answers from a TestServer, then makes it unreachable and expects the
 * same tables back from the cache. The view test measures card positions against the canvas and
 * drives mouse input to tell a tap from a drag, so it runs inside the UI session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using EldeVex.Core.Models;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Features.Hall;
using EldeVex.Features.Hall.Controls;
using EldeVex.Services;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests;

public class HallTablesTests
{
    [Fact]
    public Task Tables_load_from_the_server_and_from_the_cache_while_it_is_out_of_reach() => UiSession.RunAsync(async () =>
    {
        // Two active tables in different zones, with positions inside the 0–1 range.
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
        // The cache is flushed to disk before the server goes away, so the offline load reads what
        // the online load stored.
        await cache.FlushAsync();
        server.Answer = TestServer.Unreachable;
        var offline = await tables.LoadAllAsync();

        Assert.Equal(2, offline.Count);
        Assert.True(tables.LastLoadFromCache);
        // Offline tables match the online ones in id, number and zone, and the zone string
        // "takeaway" is parsed again from the cache.
        Assert.Equal(online.Select(t => (t.ServerId, t.Number, t.Zone)), offline.Select(t => (t.ServerId, t.Number, t.Zone)));
        Assert.Equal(TableZone.Takeaway, offline[1].Zone);

        // An empty cache folder and an unreachable server leave nothing to return, so loading
        // throws ApiException.
        var empty = new HttpTableService(new TablesApi(server.Client), new LocalCache(Path.Combine(server.Folder, "none")));
        await Assert.ThrowsAsync<ApiException>(() => empty.LoadAllAsync());
    });

    [Fact]
    public void A_table_without_a_place_gets_its_zones_grid_cell_and_the_lowest_free_number()
    {
        // Every test table sits at 0.5, 0.5; only numbers and zones matter here.
        TableViewModel Table(int number, TableZone zone) => new(Guid.NewGuid(), number, zone, 0.5, 0.5);
        var tables = new[] { Table(1, TableZone.Hall), Table(2, TableZone.Hall), Table(4, TableZone.Hall), Table(1, TableZone.Takeaway) };

        // The hall has 1, 2 and 4, so 3 is the lowest free number; takeaway has 1 and gets 2, as
        // numbers are counted per zone.
        Assert.Equal(3, TableLayout.NextFreeNumber(tables, TableZone.Hall));
        Assert.Equal(2, TableLayout.NextFreeNumber(tables, TableZone.Takeaway));

        void At(double x, double y, (double X, double Y) cell)
        {
            Assert.Equal(x, cell.X, 6);
            Assert.Equal(y, cell.Y, 6);
        }
        // Grid cells by index and zone: index 0 in the hall is (0.18, 0.22), 6 is (0.40, 0.42), 17
        // is (0.18, 0.90), and index 1 in takeaway is (0.18, 0.65).
        At(0.40, 0.42, TableLayout.GridPosition(6, TableZone.Hall));
        At(0.18, 0.65, TableLayout.GridPosition(1, TableZone.Takeaway));
        At(0.18, 0.22, TableLayout.GridPosition(0, TableZone.Hall));
        At(0.18, 0.90, TableLayout.GridPosition(17, TableZone.Hall));

        Assert.Equal((0.3, 0.4, false), TableLayout.Normalize(0.3, 0.4, 6, TableZone.Hall));
        // 1.0 counts as a valid place, while 0.0 does not.
        Assert.Equal((1.0, 1.0, false), TableLayout.Normalize(1, 1, 6, TableZone.Hall));
        // A 0, NaN or above-1 coordinate makes Normalize discard the place, use the grid cell for
        // index 6 and flag it synthetic.
        foreach (var (x, y) in new[] { (0.0, 0.4), (double.NaN, 0.4), (0.3, 1.2) })
        {
            var (nx, ny, synthetic) = TableLayout.Normalize(x, y, 6, TableZone.Hall);
            Assert.True(synthetic);
            At(0.40, 0.42, (nx, ny));
        }
    }

    [Fact]
    public void The_hall_view_puts_each_table_on_its_spot_and_a_tap_opens_it_a_drag_moves_it()
    {
        UiSession.Run(() =>
        {
            using var server = new TestServer();
            // The in-memory service supplies the tables: 8 in the hall and 4 in takeaway, as
            // counted below.
            var hall = new HallViewModel(new InMemoryTableService(), server.Settings);
            hall.LoadCommand.Execute(null);
            var opened = new List<TableViewModel>();
            hall.TableOpened += (_, t) => opened.Add(t);
            var window = new Window { Width = 1000, Height = 700, Content = new HallView { DataContext = hall } };
            window.Show();
            window.UpdateLayout();

            var canvas = window.GetVisualDescendants().OfType<HallCanvas>().Single();
            var cards = canvas.GetVisualDescendants().OfType<TableCard>().ToList();
            Assert.Equal(8, cards.Count);
            var card = cards.Single(c => c.DataContext is TableViewModel { Number: 2 });
            var table = (TableViewModel)card.DataContext!;
            // Card centre and canvas origin are both in window coordinates, so their difference is
            // the card's place on the canvas.
            var center = card.TranslatePoint(new Point(card.Bounds.Width / 2, card.Bounds.Height / 2), window)!.Value;
            var origin = canvas.TranslatePoint(default, window)!.Value;
            // Layout rounds to whole pixels.
            Assert.InRange(center.X - origin.X - table.NormalizedX * canvas.Bounds.Width, -1, 1);
            Assert.InRange(center.Y - origin.Y - table.NormalizedY * canvas.Bounds.Height, -1, 1);
            Assert.Contains(card.GetVisualDescendants().OfType<TextBlock>(), t => t.IsVisible && t.Text == table.TotalFormatted);

            // Press and release without moving count as a tap, which opens the table.
            window.MouseDown(center, MouseButton.Left);
            window.MouseUp(center, MouseButton.Left);
            Assert.Equal([table], opened);

            var (x, y) = (table.NormalizedX, table.NormalizedY);
            window.MouseDown(center, MouseButton.Left);
            window.MouseMove(center + new Point(50, 0));
            window.MouseMove(center + new Point(100, 35));
            // A 100 × 35 px drag moves the normalized place by the pixel offset divided by the
            // canvas size, and since opened stays at one, the drag does not open the table.
            window.MouseUp(center + new Point(100, 35), MouseButton.Left);
            Assert.Equal(x + 100 / canvas.Bounds.Width, table.NormalizedX, 6);
            Assert.Equal(y + 35 / canvas.Bounds.Height, table.NormalizedY, 6);
            Assert.Single(opened);

            hall.SelectedZone = TableZone.Takeaway;
            window.UpdateLayout();
            Assert.Equal(4, canvas.GetVisualDescendants().OfType<TableCard>().Count());
            window.Close();
        });
    }
}
