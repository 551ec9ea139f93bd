using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.CustomerDisplay;

/// <summary>
/// Экран гостя для одного снимка <see cref="CustomerDisplayStateDto"/>: покой, заказ, оплата,
/// чек — с тем, что добавляет <see cref="CustomerDisplayBranding"/>. Суммы снимка в копейках.
/// </summary>
public sealed class GuestScreen(CustomerDisplayBranding branding) : ObservableObject
{
    /// <summary>Одна строка заказа для гостя.</summary>
    public sealed record Line(string Name, string Detail, string Amount);

    public CustomerDisplayStateDto State { get; private set; } = CustomerDisplayStateDto.Idle;

    /// <summary>Показать снимок; все подписи пересчитываются.</summary>
    public void Show(CustomerDisplayStateDto state)
    {
        State = state;
        // An empty name tells the bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }

    public string Stage => State.Stage;
    public bool IsIdle => Stage is not ("order" or "paying" or "paid");
    public bool HasOrder => !IsIdle;
    public bool IsPaying => Stage == "paying";
    public bool IsPaid => Stage == "paid";

    public string Title => branding.Title;
    public string IdleText => branding.IdleText;
    public string? TableName => State.TableName;

    public IReadOnlyList<Line> Lines => State.Lines.Select(l => new Line(
        l.Name,
        string.Join(" · ", new[] { l.Qty > 1 ? $"{l.Qty}\u00A0×\u00A0{Money.RubFromKopecks(l.UnitPrice)}" : null,
            l.Modifiers is { Count: > 0 } mods ? string.Join(", ", mods) : null }.Where(p => p is not null)),
        Money.RubFromKopecks(l.Total))).ToList();

    /// <summary>Сумма — это сумма строк; снимок чека строк не несёт, и под ним остаётся одно «Итого».</summary>
    public bool HasSubtotal => State.Lines.Count > 0;
    public string SubtotalText => Money.RubFromKopecks(State.Subtotal);
    public bool HasDiscount => State.Discount > 0;
    public string DiscountText => "−" + Money.RubFromKopecks(State.Discount);
    public string TotalText => Money.RubFromKopecks(State.Total);

    /// <summary>Способ оплаты и реквизиты — пока гость платит.</summary>
    public string? MethodText => IsPaying ? branding.MethodTextFor(State.PaymentMethod) : null;

    /// <summary>QR снимка, а без него — QR способа оплаты из настроек заведения.</summary>
    public string? QrPayload => IsPaying ? State.QrPayload ?? branding.QrPayloadFor(State.PaymentMethod) : null;

    public bool HasQr => QrPayload is not null;
    public string? Message => State.Message;
}
