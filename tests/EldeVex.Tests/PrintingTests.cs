/*
 * Drives printing end to end against RawPrinter, a loopback printer whose received jobs the tests
 * read back as files from a folder for each port. PrintingTests starts printers on free ports with
 * StartPrinter, polls their folders with JobsAsync and sends through PrintService or PrintQueue;
 * every printer stops when Dispose cancels the shared token. PrintingRulesTests checks the parts
 * that send nothing: section matching in the printer editor, wrapping and columns, code-page
 * lookalikes, discounts, profile storage, queue notices, mDNS discovery and locking each printer
 * to one send at a time.
 */
using System.Net;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Printing;
using EldeVex.Features.Settings.Printing;
using EldeVex.Stubs.Printer;
using Makaretu.Dns;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests;

/// <summary>Printing through the queue to the printer stand-in (stubs/Printer) on a loopback port.</summary>
public sealed class PrintingTests : IDisposable
{
    /// <summary>
    /// _dir holds the job folder of every printer and the unfinished-jobs file. Dispose deletes it
    /// after telling the printers to stop.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("eldevex-print-").FullName;
    private readonly CancellationTokenSource _stop = new();

    public void Dispose()
    {
        _stop.Cancel();
        // Deletion can meet files still held by printer tasks that are only now stopping. An
        // IOException then leaves the folder behind instead of failing the test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private string StartPrinter(int port)
    {
        var jobs = Directory.CreateDirectory(Path.Combine(_dir, $"jobs-{port}")).FullName;
        // The RunAsync task is discarded, and the printer runs until _stop is cancelled. Each port
        // gets its own jobs folder, so printers in one test don't mix their jobs.
        _ = new RawPrinter(new PrinterOptions(IPAddress.Loopback, port, jobs)).RunAsync(_stop.Token);
        return jobs;
    }

    /// <summary>
    /// Polls every 50 ms for up to 10 seconds until at least count job files exist, then returns
    /// their bytes in file-name order. The receipt test relies on this order to read the precheck
    /// as job 0.
    /// </summary>
    private static async Task<byte[][]> JobsAsync(string jobs, int count)
    {
        for (var waited = 0; waited < 10_000; waited += 50)
        {
            // The folder may not exist yet; it then counts as empty and polling goes on.
            var files = Directory.Exists(jobs) ? Directory.GetFiles(jobs).Order().ToArray() : [];
            if (files.Length >= count) return [.. files.Select(File.ReadAllBytes)];
            await Task.Delay(50);
        }
        throw new TimeoutException("the printer stand-in got no job");
    }

    private static PrinterProfile Profile(int port) =>
        new() { Name = "Касса", Host = "127.0.0.1", Port = port, PrintOnPayment = true, OpenCashDrawer = true };

    /// <summary>
    /// One line of two portions of Борщ with a modifier in section Кухня. Order number 12 and table
    /// 5 show up below as the order number and table lines of the precheck.
    /// </summary>
    private static readonly ReceiptOrder Order = new("o-1", 12, "5", "hall", "cash", null, null, "без лука",
        [new ReceiptItem("d1", "Борщ украинский", 2, 150m, 300m, null, "Кухня", ["Сметана"])],
        300m, 0m, 300m);

    /// <summary>
    /// Runs once for each charset, Cp866 with page 17 and Cp1251 with page 46. The page set on the
    /// profile is expected as the seventh byte of every job.
    /// </summary>
    [Theory]
    [InlineData(false, 17)]
    [InlineData(true, 46)]
    public async Task Receipt_and_precheck_reach_the_printer_as_text_in_the_chosen_code_page(bool win1251, int page)
    {
        var port = TestServer.FreePort();
        var jobs = StartPrinter(port);
        var profile = Profile(port);
        profile.CharsetWin1251 = win1251;
        profile.CodePage = page;
        var store = new PrinterProfileStore(path: null);
        store.Upsert(profile);
        var print = new PrintService(store, () => new ReceiptContext("Кафе «Лето»", "Анна", "₽"));

        // The precheck is awaited and goes first. AfterPayment is not awaited, so JobsAsync waits
        // for a second job, the paid receipt.
        var precheck = await print.PrintManualCheckAsync(Order);
        Assert.True(precheck.Ok, precheck.Message);
        print.AfterPayment(Order, PaymentMethod.Cash);
        var sent = await JobsAsync(jobs, 2);

        var charset = win1251 ? CyrillicEncoding.Cp1251 : CyrillicEncoding.Cp866;
        var (pre, sale) = (charset.GetString(sent[0]), charset.GetString(sent[1]));
        foreach (var job in sent)
        {
            // Every job starts with the same seven-byte header, ending in the profile's page, and
            // ends with the same seven-byte trailer, whatever kind of receipt it is.
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x1C, 0x2E, 0x1B, 0x74, (byte)page }, job[..7]);
            Assert.Equal(new byte[] { 0x1B, 0x64, 3, 0x1D, 0x56, 0x42, 0x00 }, job[^7..]);
        }
        Assert.Contains("ПРЕДЧЕК", pre);
        Assert.Contains("Лето", pre);
        Assert.Contains("Борщ украинский", pre);
        Assert.Contains("  + Сметана", pre);
        Assert.Contains("Заказ №12", pre);
        Assert.Contains("Стол 5", pre);
        // The escape sequence found in the paid receipt below must not appear in the precheck,
        // although the profile turns OpenCashDrawer on.
        Assert.DoesNotContain("\u001Bp", pre);
        Assert.Contains("ЧЕК", sale);
        // The + in the pattern accepts any run of spaces between label and value. The ₽ from
        // ReceiptContext is expected to print as "р.".
        Assert.Matches(@"Оплата +Наличные", sale);
        Assert.Matches(@"ИТОГО +300\.00 р\.", sale);
        Assert.Contains("\u001Bp\0\u0019\u0019", sale);
        // The same bytes read in the other page are not the text: the code page is the chosen one.
        var other = win1251 ? CyrillicEncoding.Cp866 : CyrillicEncoding.Cp1251;
        Assert.DoesNotContain("Борщ", other.GetString(sent[1]));
    }

    [Fact]
    public async Task Job_to_a_printer_that_is_down_waits_and_RetryNow_prints_it_once_it_is_back()
    {
        // No printer listens on this port yet, so the first attempt fails and the job waits.
        var port = TestServer.FreePort();
        var queue = new PrintQueue();
        var claimed = 0;
        // claimed counts calls of the callback. The assertion below expects exactly one across the
        // failed attempt and the one that succeeds.
        var ticket = queue.Submit(Profile(port), "Лист «Кухня» · стол 5", PrintPolicy.Auto,
            render: _ => [0x1B, 0x40, (byte)'A', 0x0A], key: "o-1", claimed: () => claimed++);

        // Waiting reaches one while Pending stays one: the job is kept instead of failed, and its
        // ticket stays incomplete.
        await TestServer.UntilAsync(() => queue.State.Waiting == 1);
        Assert.False(ticket.Completion.IsCompleted);
        Assert.Equal(1, queue.State.Pending);
        Assert.Contains("не ответил", PrintNotice.Of(queue.State)!.Text);

        var jobs = StartPrinter(port);
        // The printer runs only from here, and RetryNow sends the waiting job to it.
        queue.RetryNow(p => p);
        var outcome = await ticket.Completion.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(outcome.Ok);
        Assert.Equal(1, claimed);
        // The printer gets exactly the bytes from render; the queue adds no header or trailer.
        Assert.Equal(new byte[] { 0x1B, 0x40, (byte)'A', 0x0A }, (await JobsAsync(jobs, 1))[0]);
        // Pending falls to zero only after the ticket completes, so the test waits for it before
        // it expects the notice to be gone.
        await TestServer.UntilAsync(() => queue.State.Pending == 0);
        Assert.Null(PrintNotice.Of(queue.State));
    }

    [Fact]
    public async Task Unfinished_jobs_survive_a_restart_and_dropped_ones_say_so()
    {
        var path = Path.Combine(_dir, "print-unfinished.json");
        var queue = new PrintQueue();
        // RememberUnfinishedIn sets the file that FlushUnfinished writes the titles of waiting
        // jobs to.
        queue.RememberUnfinishedIn(path);
        var ticket = queue.Submit(Profile(TestServer.FreePort()), "Лист «Кухня» · стол 5", PrintPolicy.Auto,
            render: _ => [0x0A], own: true);
        await TestServer.UntilAsync(() => queue.State.Waiting == 1);
        queue.FlushUnfinished();

        // The next start reads the list once, before its queue writes the file again.
        var lost = PrintQueue.TakeUnfinished(path);
        Assert.Equal(["Лист «Кухня» · стол 5"], lost!.Titles);
        // TakeUnfinished uses the file up: a second call returns null.
        Assert.Null(PrintQueue.TakeUnfinished(path));
        Assert.Contains("Лист «Кухня» · стол 5", PrintNotice.AfterRestart(lost));
        // The job is still waiting, so a notice before exit exists. Once DropStuck ends the job,
        // that notice is gone.
        Assert.NotNull(PrintNotice.BeforeExit(queue.State));

        queue.DropStuck();
        var outcome = await ticket.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        // DropStuck completes the waiting ticket with Dropped set and Ok false.
        Assert.True(outcome.Dropped);
        Assert.False(outcome.Ok);
        Assert.Null(PrintNotice.BeforeExit(queue.State));
    }

    [Fact]
    public Task Printer_set_up_in_settings_is_saved_and_the_print_service_prints_to_it_until_deleted() => UiSession.RunAsync(async () =>
    {
        var port = TestServer.FreePort();
        var jobs = StartPrinter(port);
        var path = Path.Combine(_dir, "printers.json");
        var print = new PrintService(new PrinterProfileStore(path), () => new ReceiptContext("Кафе «Лето»", "Анна", "₽"));
        // The view model edits profiles through the print service's store, so the profile the
        // editor saves is the one AfterPayment prints to.
        var printers = new PrintersViewModel(print, new PrinterSectionSource(() => ["Бар", "Кухня"], () => [], null));

        // AddCommand opens an editor, and CloseCommand saves the profile: the overlay goes away
        // and Printers holds one entry.
        printers.AddCommand.Execute(null);
        var editor = printers.Editor!;
        editor.Name = "Касса";
        editor.Host = "127.0.0.1";
        editor.Port = port;
        editor.PrintOnPayment = true;
        // Choosing "1251" sets CharsetWin1251, which is checked after reading the file back below.
        editor.SelectCharsetCommand.Execute("1251");
        editor.ToggleSectionCommand.Execute(editor.Sections.Single(s => s.Name == "Кухня"));
        editor.CloseCommand.Execute(null);

        Assert.False(printers.HasOverlay);
        var saved = Assert.Single(printers.Printers);
        // Flush writes the store so that a fresh PrinterProfileStore reads the profile from the
        // file.
        print.Printers.Flush();
        var reread = Assert.Single(new PrinterProfileStore(path).Profiles);
        Assert.Equal((port, true), (reread.Port, reread.CharsetWin1251));
        Assert.Equal(["Кухня"], reread.SectionNames);

        print.AfterPayment(Order, PaymentMethod.Cash);
        // The job is decoded as Cp1251 because the editor chose that charset.
        Assert.Contains("Борщ украинский", CyrillicEncoding.Cp1251.GetString((await JobsAsync(jobs, 1))[0]));

        printers.EditCommand.Execute(saved);
        // Deleting takes a request and then a confirmation; only after both is the profile gone
        // from the store.
        printers.Editor!.RequestDeleteCommand.Execute(null);
        printers.Editor!.ConfirmDeleteCommand.Execute(null);
        Assert.Empty(print.Printers.Profiles);
        Assert.False(printers.HasPrinters);
    });

    [Fact]
    public async Task Once_and_interactive_jobs_fail_at_once_with_the_printers_message()
    {
        // With no profiles and an empty ReceiptContext, each call returns a failed outcome with a
        // message, and none of them leaves a job in the queue.
        var print = new PrintService(new PrinterProfileStore(path: null), () => ReceiptContext.Empty);
        var noHost = await print.PrintTestAsync(new PrinterProfile { Name = "Бар" });
        // Nothing listens on the free port, so the self-test is refused at connection and its
        // message says so.
        var refused = await print.PrintSelfTestAsync(Profile(TestServer.FreePort()));
        var noPrinter = await print.PrintManualCheckAsync(Order);

        Assert.Equal("У принтера «Бар» не задан адрес", noHost.Message);
        Assert.False(refused.Ok);
        Assert.Contains("отклонил подключение", refused.Message);
        Assert.StartsWith("Нет принтера для пречека", noPrinter.Message);
        Assert.Equal(0, print.Queue.State.Pending);
    }
}

/// <summary>The pieces of printing that send nothing.</summary>
public sealed class PrintingRulesTests
{
    [Fact]
    public Task Section_missing_from_the_admin_directory_is_flagged_until_created_there_under_its_new_name() => UiSession.RunAsync(async () =>
    {
        var directory = new List<MenuSectionDto> { new() { Id = "s1", Title = "Кухня" } };
        // The creator adds a section titled name + " 2" to the directory and returns that title,
        // so creating a missing section gives it a new name.
        var source = new PrinterSectionSource(() => ["Кухня"], () => directory, name =>
        {
            directory.Add(new MenuSectionDto { Id = "s2", Title = name + " 2" });
            return Task.FromResult(name + " 2");
        });
        var print = new PrintService(new PrinterProfileStore(path: null), () => ReceiptContext.Empty);
        // "кухня" differs from the directory's title only in case and still matches it.
        // "Кальянная" is not in the directory and is flagged local-only.
        var profile = new PrinterProfile { Name = "Бар", SectionNames = ["кухня", "Кальянная"] };
        var editor = new PrinterEditorViewModel(profile, print, source, () => { }, (_, _) => { }, () => { }, _ => { });

        // A matched section is shown in the directory's spelling, so "кухня" lists as "Кухня".
        Assert.Equal(["Кухня", "Кальянная"], editor.Sections.Select(c => c.Name));
        Assert.Equal([false, true], editor.Sections.Select(c => c.IsLocalOnly));
        Assert.True(editor.HasLocalOnly);

        await editor.CreateLocalOnlyCommand.ExecuteAsync(null);

        Assert.False(editor.HasLocalOnly);
        // After the section is created, the profile in the store keeps "кухня" as written and has
        // "Кальянная" swapped for the returned "Кальянная 2".
        Assert.Equal(["кухня", "Кальянная 2"], print.Printers.Profiles.Single().SectionNames);
    });

    [Fact]
    public void Wrap_keeps_the_indent_and_cuts_words_longer_than_the_line()
    {
        // At width 12, "  + сметана" (11) takes the first line and the indent is not repeated. A
        // seven-letter word at width 5 is cut after 5 letters, and empty input gives one empty
        // line.
        Assert.Equal(["  + сметана", "и укроп"], EscPos.Wrap("  + сметана и укроп", 12));
        Assert.Equal(["абвгд", "еж"], EscPos.Wrap("абвгдеж", 5));
        Assert.Equal([""], EscPos.Wrap("", 10));
    }

    [Fact]
    public void Two_columns_fill_the_width_and_wrap_a_long_left_side()
    {
        // The built bytes are decoded as Cp866 below, which is what TextEncoding(null, false) is
        // expected to produce.
        var esc = new EscPos(20, new TextEncoding(null, false));
        esc.TwoCols("Итого", "300.00", 20);
        esc.TwoCols("Очень длинное название", "1.00", 20);
        var text = CyrillicEncoding.Cp866.GetString(esc.Build());

        // "Итого" (5) + 9 spaces + "300.00" (6) = 20. The long left side wraps, and its last part
        // "название" (8) + 8 spaces + "1.00" (4) = 20.
        Assert.Equal("Итого         300.00\nОчень длинное\nназвание        1.00\n", text);
    }

    [Fact]
    public void Characters_missing_from_the_code_page_print_as_lookalikes()
    {
        // In Cp866, × becomes x, — becomes -, and « » become plain quotes. In Cp1251, ₽ becomes
        // "р.".
        Assert.Equal("2 x Чай - \"да\"", CyrillicEncoding.Cp866.GetString(CyrillicEncoding.Cp866.GetBytes("2 × Чай — «да»")));
        Assert.Equal("100 р.", CyrillicEncoding.Cp1251.GetString(CyrillicEncoding.Cp1251.GetBytes("100 ₽")));
    }

    [Fact]
    public void Menu_and_cashier_discounts()
    {
        // The dish costs 90 against a base price of 120, so the line is 30/120 = 25% off, and two
        // portions save 2 × 30 = 60.
        var dish = new Dish("d1", "c", "Суп", 90m, "", "", "Кухня", [], BasePrice: 120m);
        var order = new ReceiptOrder("o", 1, "1", "hall", "cash", null, null, null,
            [new ReceiptItem("d1", "Суп", 2, 90m, 180m, null, "Кухня", []),
             new ReceiptItem("d2", "Хлеб", 1, 10m, 10m, null, "Кухня", [])], 190m, 0m, 190m);

        var priced = MenuDiscounts.Annotate(order, id => id == "d1" ? dish : null);

        Assert.Equal(25, MenuDiscounts.LinePercent(priced.Items[0]));
        // d2 has no dish in the lookup, so its line has no percent.
        Assert.Null(MenuDiscounts.LinePercent(priced.Items[1]));
        Assert.Equal(60m, MenuDiscounts.MenuSaving(priced));
        // With no lookup, Annotate returns the very same order instance.
        Assert.Same(order, MenuDiscounts.Annotate(order, null));
        // 10% of 333.35 is 33.335, which gives 33.34 at two places. A percent below 0 gives 0, and
        // one above 100 gives the whole amount.
        Assert.Equal(33.34m, MenuDiscounts.CashierDiscount(333.35m, 10));
        Assert.Equal(0m, MenuDiscounts.CashierDiscount(100m, -5));
        Assert.Equal(100m, MenuDiscounts.CashierDiscount(100m, 150));
        // CashierPercent goes the other way: 33.34 of 333.35 is about 10.0%, returned as 10. A
        // zero total gives null instead of a division by zero.
        Assert.Equal(10, MenuDiscounts.CashierPercent(333.35m, 33.34m));
        Assert.Null(MenuDiscounts.CashierPercent(0m, 5m));
    }

    [Fact]
    public void Profiles_persist_with_the_transport_code_and_follow_renamed_sections()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("eldevex-printers-").FullName, "printers.json");
        var store = new PrinterProfileStore(path);
        store.Upsert(new PrinterProfile { Id = "p1", Host = "POS-58", Transport = PrinterTransport.Usb, SectionNames = ["Бар", "Кухня"] });
        // Keys match ignoring case and surrounding spaces, so " бар " renames Бар. Both sections
        // become Напитки and the list collapses to a single entry.
        store.RenameSections(new Dictionary<string, string> { [" бар "] = "Напитки", ["Кухня"] = "Напитки" });
        store.Flush();

        // Transport is saved as the text USB, and loading turns it back into PrinterTransport.Usb.
        Assert.Contains("\"Transport\": \"USB\"", File.ReadAllText(path));
        var loaded = new PrinterProfileStore(path).Find("p1")!;
        Assert.Equal(PrinterTransport.Usb, loaded.Transport);
        Assert.Equal(["Напитки"], loaded.SectionNames);
        // Matching ignores case and the leading space, and null matches no section.
        Assert.True(loaded.HandlesSection(" напитки"));
        Assert.False(loaded.HandlesSection(null));
        // No code page was set on this profile, and the label reads PC866 with page 17.
        Assert.Equal("PC866 · стр. 17", loaded.EncodingLabel);
    }

    [Fact]
    public void Print_notice_turns_urgent_when_a_printer_keeps_failing()
    {
        var blip = new PrintQueueState(3, 2, 1, "Принтер 10.0.0.5:9100 не отвечает", ["Кухня"]);
        // The only change is Failures set to 2, which makes the notice urgent. The text names the
        // section, the printer's message and how many sheets are waiting.
        var stuck = blip with { Failures = 2 };

        Assert.False(PrintNotice.Of(blip)!.Urgent);
        Assert.True(PrintNotice.Of(stuck)!.Urgent);
        Assert.Equal("Принтер «Кухня» не печатает: Принтер 10.0.0.5:9100 не отвечает. Ждут печати: 2 листа",
            PrintNotice.Of(stuck)!.Text);
        // An idle state and an empty unfinished file give no notice.
        Assert.Null(PrintNotice.Of(PrintQueueState.Idle));
        Assert.Null(PrintNotice.AfterRestart(new UnfinishedPrintsFile()));
    }

    [Fact]
    public void Mdns_answers_become_printers_by_address_and_port()
    {
        // The PTR names the instance, its SRV gives host and port, and the A record turns that
        // host into an address. Office has no A record, so its host name stays. The SMB service
        // yields no printer.
        var records = new ResourceRecord[]
        {
            new PTRRecord { Name = "_pdl-datastream._tcp.local", DomainName = "EPSON TM-T20._pdl-datastream._tcp.local" },
            new SRVRecord { Name = "EPSON TM-T20._pdl-datastream._tcp.local", Target = "epson.local", Port = 9100 },
            new ARecord { Name = "epson.local", Address = IPAddress.Parse("192.0.2.7") },
            new SRVRecord { Name = "Office._ipp._tcp.local", Target = "office.local", Port = 631 },
            new SRVRecord { Name = "Share._smb._tcp.local", Target = "nas.local", Port = 445 },
        };

        var found = MdnsBrowser.Collect(records);

        Assert.Equal(
            [new DiscoveredPrinter("EPSON TM-T20", "192.0.2.7", 9100, "RAW"), new DiscoveredPrinter("Office", "office.local", 631, "IPP")],
            found);
    }

    [Fact]
    public async Task A_send_whose_caller_gave_up_holds_its_printer_until_it_ends()
    {
        // The first send blocks inside its action until release is set. Cancelling its caller ends
        // the await, but usb:POS-58 stays taken, so a second send to it throws PrintException.
        var sends = new BlockingSends();
        using var started = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        using var cancel = new CancellationTokenSource();
        var first = sends.RunAsync("usb:POS-58", [1], () => { started.Set(); release.Wait(); }, TimeSpan.FromMinutes(1), "Принтер", cancel.Token);
        started.Wait();
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);

        await Assert.ThrowsAsync<PrintException>(() => sends.RunAsync("usb:POS-58", [2], () => { }, TimeSpan.FromMinutes(1), "Принтер"));
        // Releasing lets the abandoned send finish, so its blocked thread does not outlive the
        // test.
        release.Set();
    }
}
