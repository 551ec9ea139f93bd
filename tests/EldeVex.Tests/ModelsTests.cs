/*
 * Checks how backend strings map to the order, payment, supply, purchase-order and table-zone
 * enums and back. The cases show the rules these parsers share: input is trimmed and case is
 * ignored, unknown values map to an Unknown member with no API value, and titles fall back to the
 * raw string.
 */
using EldeVex.Core.Models;
using Xunit;

namespace EldeVex.Tests;

public class ModelsTests
{
    [Theory]
    [InlineData(" in_progress ", OrderStatus.InProgress, "IN_PROGRESS")]
    [InlineData("cancelled", OrderStatus.Cancelled, "CANCELLED")]
    [InlineData("archived", OrderStatus.Unknown, null)]
    [InlineData(null, OrderStatus.Unknown, null)]
    public void Order_status_maps_backend_strings(string? raw, OrderStatus status, string? api)
    {
        Assert.Equal(status, OrderStatuses.Parse(raw));
        // Unknown has no API value, so an unrecognised status is never sent back as text.
        Assert.Equal(api, OrderStatuses.ApiValue(status));
    }

    [Fact]
    public void Order_status_badge_shows_unknown_values_raw()
    {
        Assert.Equal("Готов", OrderStatuses.BadgeTitle("READY"));
        // The badge shows an unknown status as it came, and IsCancelled trims and ignores case.
        Assert.Equal("archived", OrderStatuses.BadgeTitle("archived"));
        Assert.True(OrderStatuses.IsCancelled(" Cancelled"));
    }

    [Theory]
    [InlineData(" card ", PaymentMethod.Card, "card", "Карта")]
    [InlineData("QR_CODE", PaymentMethod.QrCode, "qrcode", "QR-код")]
    [InlineData("qr", PaymentMethod.QrCode, "qrcode", "QR-код")]
    [InlineData("crypto", PaymentMethod.Unknown, null, "crypto")]
    public void Payment_method_maps_backend_strings(string raw, PaymentMethod method, string? api, string title)
    {
        // Both "QR_CODE" and "qr" parse to QrCode and go back as "qrcode".
        Assert.Equal(method, PaymentMethods.Parse(raw));
        Assert.Equal(api, PaymentMethods.ApiValue(method));
        Assert.Equal(title, PaymentMethods.Title(raw));
    }

    [Fact]
    public void Payment_status_is_paid_only_for_paid()
    {
        Assert.True(PaymentMethods.IsPaid("PAID"));
        Assert.False(PaymentMethods.IsPaid("pending"));
        // "refunded" maps to its title regardless of case.
        Assert.Equal("Возврат", PaymentMethods.StatusTitle("refunded"));
    }

    [Theory]
    [InlineData("kassa_cash", SupplyPaymentSource.KassaCash, "KASSA_CASH", true)]
    [InlineData("EXTERNAL", SupplyPaymentSource.External, "EXTERNAL", false)]
    [InlineData("", SupplyPaymentSource.None, "NONE", false)]
    public void Supply_payment_source_maps_and_needs_open_shift_for_kassa(string raw, SupplyPaymentSource source, string api, bool needsShift)
    {
        // An empty string gives None, which has its own API value, "NONE".
        var parsed = SupplyPaymentSources.Parse(raw);
        Assert.Equal(source, parsed);
        Assert.Equal(api, parsed.ApiValue());
        // Only kassa cash needs an open shift, since it is paid from the drawer.
        Assert.Equal(needsShift, parsed.NeedsOpenShift());
    }

    [Theory]
    [InlineData("shipped", PurchaseOrderStatus.Shipped, true, false, "Отгружен")]
    [InlineData("NEW", PurchaseOrderStatus.New, false, true, "Новый")]
    [InlineData("  on_hold ", PurchaseOrderStatus.Unknown, false, false, "on_hold")]
    [InlineData(" ", PurchaseOrderStatus.Unknown, false, false, "Статус неизвестен")]
    public void Purchase_order_status_rules(string raw, PurchaseOrderStatus status, bool receivable, bool cancellable, string title)
    {
        Assert.Equal(status, PurchaseOrderStatuses.Parse(raw));
        Assert.Equal(receivable, status.IsReceivable());
        Assert.Equal(cancellable, status.IsCancellable());
        // An unknown value shows trimmed and raw, and a blank one gets the generic "unknown
        // status" title.
        Assert.Equal(title, PurchaseOrderStatuses.TitleOrRaw(raw));
    }

    [Theory]
    [InlineData("TAKEAWAY", TableZone.Takeaway, "takeaway")]
    [InlineData("hall", TableZone.Hall, "hall")]
    [InlineData(null, TableZone.Hall, "hall")]
    public void Table_zone_maps_backend_strings(string? raw, TableZone zone, string backend)
    {
        // A null zone falls back to Hall.
        Assert.Equal(zone, TableZoneExtensions.FromBackend(raw!));
        Assert.Equal(backend, zone.BackendValue());
    }
}
