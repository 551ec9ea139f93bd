using System.Net;
using System.Net.Http.Json;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Printing;
using EldeVex.Stubs.Printer;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Backend;

/// <summary>Waiters' kitchen tickets: the backend stand-in's socket and REST, KitchenTicketPrinter, the printer stand-in.</summary>
public class KitchenTicketsTests
{
    [Fact]
    public Task A_waiters_kitchen_ticket_prints_once_and_not_again_after_a_reconnect() => UiSession.RunAsync(async () =>
    {
        await using var till = await Till.StartAsync();
        // The printer stand-in stops with the test, or after 30 s if the test ends early.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var port = TestServer.FreePort();
        var jobs = Directory.CreateDirectory(Path.Combine(till.Folder, "jobs")).FullName;
        _ = new RawPrinter(new PrinterOptions(IPAddress.Loopback, port, jobs)).RunAsync(stop.Token);
        // As App.axaml.cs builds them, with a kitchen printer for the section «Кухня» in CP1251.
        var printers = new PrinterProfileStore(path: null);
        printers.Upsert(new PrinterProfile
        {
            Name = "Кухня", Host = "127.0.0.1", Port = port, PrintOnAdd = true, KitchenFormat = true,
            PaperChars = 48, CharsetWin1251 = true, CodePage = 46, SectionNames = ["Кухня"],
        });
        var print = new PrintService(printers, () => new ReceiptContext(till.Auth.EstablishmentName!, "Ирина", Money.Symbol),
            printedPath: Path.Combine(till.Folder, "printed-items.json"));
        var api = new KitchenTicketsApi(till.Api);
        var ledger = Path.Combine(till.Folder, "kitchen-tickets.json");
        KitchenTicketPrinter Start()
        {
            var printer = new KitchenTicketPrinter(api, print,
                () => ApiConfig.WebSocketUrl(till.Settings.BaseUri!, till.Auth.DeviceKey!), till.Net, ledger);
            printer.Start();
            return printer;
        }
        using var http = new HttpClient();
        async Task<string> WaiterTicketAsync(string dishId) =>
            (await (await http.PostAsJsonAsync($"{till.Address}/stub/tables/tbl-1/waiter-ticket",
                new { kind = "kitchen", waiter_name = "Олег", items = new[] { new { dish_id = dishId, quantity = 1 } } }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<KitchenTicketDto>())!.Id;
        // The jobs the printer got, once it has got `count` and the server has the ticket acknowledged.
        async Task<string[]> PrintedAndAckedAsync(string id, int count)
        {
            for (var waited = 0; waited < 8_000; waited += 50)
            {
                if (Directory.GetFiles(jobs).Length >= count
                    && !(await api.PendingAsync()).Results.Exists(t => t.Id == id)) break;
                await Task.Delay(50);
            }
            return [.. Directory.GetFiles(jobs).Order().Select(f => CyrillicEncoding.Cp1251.GetString(File.ReadAllBytes(f)))];
        }

        using var first = Start();
        var medovik = await WaiterTicketAsync("dish-medovik");
        var sent = await PrintedAndAckedAsync(medovik, 1);
        Assert.Contains("Медовик", Assert.Single(sent));
        Assert.DoesNotContain((await api.PendingAsync()).Results, t => t.Id == medovik);

        // The till goes away and comes back; meanwhile the waiter sends one more ticket. The sync
        // after connecting takes it from the server, and must not take the first one again.
        first.Dispose();
        var omelet = await WaiterTicketAsync("dish-omelet");
        using var second = Start();
        sent = await PrintedAndAckedAsync(omelet, 2);
        for (var waited = 0; print.Queue.State.Pending > 0 && waited < 2_000; waited += 50) await Task.Delay(50);

        Assert.Equal(2, Directory.GetFiles(jobs).Length);
        Assert.Contains("Омлет", sent[1]);
        Assert.DoesNotContain("Медовик", sent[1]);
        Assert.Empty((await api.PendingAsync()).Results);
        stop.Cancel();
    });
}
