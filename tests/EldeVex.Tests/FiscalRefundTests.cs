using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Features.Payment;
using EldeVex.Features.Shell;
using EldeVex.Features.Shift;
using EldeVex.Tests.Backend;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests;

/// <summary>The refund screen and the fiscal strips over the shell, against the backend and register stand-ins.</summary>
public sealed class FiscalRefundTests
{
    /// <summary>
    /// Each value chooses the register's behaviour for one run of the refund theory.
    /// </summary>
    public enum Register { Answers, DrawerShort, FallsSilent }

    [Theory]
    [InlineData(Register.Answers)]
    [InlineData(Register.DrawerShort)]
    [InlineData(Register.FallsSilent)]
    public Task A_refund_task_shows_as_a_strip_and_the_refund_screen_prints_it_and_clears_it(Register register) => UiSession.RunAsync(async () =>
    {
        // Once armed, from the refund receipt on (it is printed), no request gets an answer.
        bool armed = false, silent = false;
        // The log callback is built before the stand exists, so it reaches the stand through this
        // variable, which is set just after StartAsync returns.
        FiscalStand? standRef = null;
        await using var till = await Till.StartAsync();
        await using var stand = await FiscalStand.StartAsync(new FiscalApi(till.Api), line =>
        {
            // Only request lines ("method -> rc"); the stand-in also logs each reply it drops.
            if (!line.Contains(" -> ")) return;
            // Latches once armed and a formReceipt request is seen. From then on, every logged
            // request drops the next reply until the test clears both flags.
            silent |= armed && line.Contains(" formReceipt ->");
            if (silent) standRef!.Server.DropNextReply();
        });
        standRef = stand;
        var (order, total) = await FiscalTests.RefundOfACashSaleAsync(till, stand);
        await till.Config.RefreshAsync();
        var shift = new ShiftFiscal(new FiscalCheckout(till.Config, till.Menu, till.Shift, stand.Services), till.Shift, stand.Services);
        var kicks = new List<string>();
        var screen = new FiscalRefundViewModel(stand.Services.Refunds, shift, stand.Services.Registrar,
            key => { kicks.Add(key); return 0; });
        using var strips = new FiscalNoticeViewModel(till.Config, till.Shift, stand.Services,
            () => new Dictionary<string, string>(), () => stand.Services.Refunds.Tasks);

        screen.Open(null);
        // Waits until the screen has loaded a refund task and shows it.
        await TestServer.UntilAsync(() => screen.ShowTask);
        var task = screen.Selected!;
        strips.Recompute();
        Assert.Equal((FiscalStripKind.RefundDue, task.Id), (strips.Strips.Single().Strip.Kind, strips.Strips.Single().Strip.TaskId));
        Assert.Equal(($"Заказ № {order.Number} · Стол 1", "Оплачен наличными"), (screen.TaskTitle, screen.TaskPaidLine));

        if (register == Register.DrawerShort)
        {
            // Taking the whole refund amount out of the register leaves too little cash in its
            // drawer to pay the refund out.
            Assert.IsType<FiscalCashOutcome.Done>(await stand.Services.Shifts.RemoveCashAsync(total, shift.Context(), "Инкассация"));
            await screen.RefundCommand.ExecuteAsync(null);
            Assert.Equal(("На ФР не хватает наличных", "Внести на ФР " + ShiftFiscal.Money(total)), (screen.NoticeTitle, screen.NoticePrimary));
            Assert.Single(stand.Services.Refunds.Tasks);
        }
        else if (register == Register.FallsSilent)
        {
            armed = true;
            await screen.RefundCommand.ExecuteAsync(null);
            // While the outcome is unknown, the task keeps an urgent RefundUnknown strip and the
            // callback is not called.
            Assert.Equal(("Неизвестно, пробит ли чек возврата", "Проверить ещё раз"), (screen.NoticeTitle, screen.NoticePrimary));
            strips.Recompute();
            Assert.Equal(FiscalStripKind.RefundUnknown, strips.Strips.Single().Strip.Kind);
            Assert.Empty(kicks);
            // Disarming before the retry lets the check get its answers and settle the refund.
            armed = silent = false;
        }
        else
            await screen.RefundCommand.ExecuteAsync(null);

        // In both failure cases the notice's primary action is what completes the refund, so the
        // checks below hold for all three runs.
        if (register != Register.Answers)
            await screen.NoticePrimaryCommand.ExecuteAsync(null);
        Assert.Equal("Чек возврата пробит", screen.NoticeTitle);
        // The callback is called exactly once, with "refund-" plus the task id.
        Assert.Equal(["refund-" + task.Id], kicks);
        Assert.Equal(0L, stand.Number("exchangeBalance"));
        Assert.Empty(stand.Services.Refunds.Tasks);
        Assert.Empty((await new FiscalApi(till.Api).TasksAsync()).Results);
        strips.Recompute();
        Assert.False(strips.HasStrips);
        // After success the primary action closes the screen.
        await screen.NoticePrimaryCommand.ExecuteAsync(null);
        Assert.False(screen.IsOpen);
    });

    /// <summary>
    /// The time of day is 12:00 UTC, so a register shift that expires 1800 s later shows as 12:30.
    /// </summary>
    private static readonly long Now = DateTimeOffset.Parse("2026-06-01T12:00:00Z").ToUnixTimeMilliseconds();

    private static IReadOnlyList<FiscalStrip> Strips(FiscalRegistrar.State device, bool shiftOpen, IReadOnlyList<FiscalIntent> journal,
        IReadOnlyList<FiscalTaskDto>? refunds = null, bool fiscalOn = true, string? openProblem = null)
        => FiscalStrips.Of(fiscalOn, device, shiftLoaded: true, shiftOpen, openProblem!, journal,
            new Dictionary<string, string> { ["tbl-3"] = "3" }, Now, TimeZoneInfo.Utc, refunds!);

    [Fact]
    public void Unpaid_receipts_show_without_a_register_and_refunds_by_their_journal_and_the_shift()
    {
        var unpaid = new FiscalIntent { ExternalId = "s1", Kind = "RECEIPT", State = "DONE", TableId = "tbl-3" };
        var recorded = unpaid with { ExternalId = "s2", PaymentRecorded = true };
        var noRegister = new FiscalRegistrar.State();
        // With fiscal work turned off, even an unpaid receipt shows no strip.
        Assert.Empty(Strips(noRegister, true, [unpaid], fiscalOn: false));
        // Only the receipt without PaymentRecorded shows. Without a register, the refund task adds
        // no strip.
        var strip = Assert.Single(Strips(noRegister, true, [unpaid, recorded], [new FiscalTaskDto { Id = "t1", ExternalId = "r1" }]));
        Assert.Equal((FiscalStripKind.UnpaidReceipt, "Чек пробит, оплата не записана: стол № 3", "tbl-3"), (strip.Kind, strip.Text, strip.TableId));

        var register = new FiscalRegistrar.State(new FiscalDeviceProfile { Host = "127.0.0.1" });
        FiscalTaskDto[] refund = [new() { Id = "t1", ExternalId = "r1", Amount = 25000, Order = new() { Number = 7 }, Payments = [new() { Method = "cash", Amount = 25000 }] }];
        // With a register, a refund task shows only while the cashier's shift is open, as
        // RefundDue with the order number and amount.
        Assert.Empty(Strips(register, false, [], refund));
        strip = Assert.Single(Strips(register, true, [], refund));
        Assert.Equal((FiscalStripKind.RefundDue, "Возврат на ФР: заказ № 7 на " + ShiftFiscal.Money(25000), "t1"), (strip.Kind, strip.Text, strip.TaskId));
        var sent = new FiscalIntent { ExternalId = "r1", Kind = "REFUND", State = "UNKNOWN" };
        // A journal entry of kind REFUND in state UNKNOWN for the task's external id turns it into
        // an urgent RefundUnknown strip, even with the shift closed.
        strip = Assert.Single(Strips(register, false, [sent], refund));
        Assert.Equal((FiscalStripKind.RefundUnknown, true), (strip.Kind, strip.Urgent));
    }

    [Fact]
    public void The_registers_shift_warns_before_it_expires_after_and_while_the_cashiers_shift_is_closed()
    {
        var profile = new FiscalDeviceProfile { Host = "127.0.0.1" };
        // The device time equals Now, so expiresInSec is counted from the fixed clock.
        FiscalRegistrar.State Open(long expiresInSec) => new(profile,
            new FiscalStatus { ShiftOpen = true, ShiftExpiresAtEpochSec = Now / 1000 + expiresInSec, DeviceTimeEpochSec = Now / 1000 }, Now);

        // 7200 s ahead gives no warning, while 1800 s ahead does.
        Assert.Empty(Strips(Open(7200), true, []));
        var soon = Assert.Single(Strips(Open(1800), true, []));
        Assert.Equal((FiscalStripKind.ShiftExpiresSoon, "Смена ФР закроется в 12:30. Закройте и откройте её заранее"), (soon.Kind, soon.Text));
        // An expired register shift while the cashier's shift is closed shows two strips,
        // ShiftExpired and then ShiftNotClosed.
        Assert.Equal([FiscalStripKind.ShiftExpired, FiscalStripKind.ShiftNotClosed], Strips(Open(-1), false, []).Select(s => s.Kind));

        var closed = new FiscalRegistrar.State(profile, new FiscalStatus { ShiftOpen = false }, Now);
        Assert.Empty(Strips(closed, true, []));
        // A closed register shift shows a strip only when an open problem is given, and then as
        // ShiftNotOpened.
        Assert.Equal(FiscalStripKind.ShiftNotOpened, Assert.Single(Strips(closed, true, [], openProblem: "нет бумаги")).Kind);
    }
}
