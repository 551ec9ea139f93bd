/*
 * Presents one order in a detail panel. The order DTO is held as an observable property, and every
 * display string, flag and row list is derived from it on each read. Replacing the order, as
 * ReloadAsync does, raises change notifications for all dependents listed in its attribute.
 * ReloadAsync fetches a fresh copy from the store by the current id, toggles IsLoading, and on
 * failure keeps the old order and sets LoadError. OrderItemRow and OrderPaymentRow turn item and
 * payment DTOs into formatted strings and flags once, in their constructors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Orders;

public sealed partial class OrderDetailViewModel : ObservableObject
{
    /// <summary>
    /// A fixed Russian culture keeps month names in CreatedAtFormatted independent of the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Every derived property reads Order, so each must be named here; a derived property missing
    /// from this list will not refresh in the view after ReloadAsync assigns Order.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(TotalFormatted), nameof(SubtotalFormatted),
        nameof(DiscountFormatted), nameof(HasDiscount), nameof(Status), nameof(CreatedAtFormatted),
        nameof(Items), nameof(ItemsTitle), nameof(ItemsNote), nameof(HasItems), nameof(ShowsSubtotal),
        nameof(Payments), nameof(HasPayments), nameof(Meta))]
    private OrderDto _order;

    /// <summary>
    /// True only while ReloadAsync runs; its finally block resets it.
    /// </summary>
    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// Null until a reload fails; a successful reload clears it again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string? _loadError;

    /// <summary>
    /// Assigning the field directly raises no change notifications for the initial order.
    /// </summary>
    public OrderDetailViewModel(OrderDto order)
    {
        _order = order;
    }

    /// <summary>
    /// Не удалось ОБНОВИТЬ, но заказ остался старым.
    /// </summary>
    public bool HasLoadError => LoadError != null;

    public string Title => $"Заказ #{Order.Number}";
    public string Status => Order.Status;

    public string TotalFormatted => Money.Rub(Order.Total);
    public string SubtotalFormatted => Money.Rub(Order.Subtotal);
    public string DiscountFormatted => "−" + Money.Rub(Order.Discount);
    public bool HasDiscount => Order.Discount > 0m;

    public string CreatedAtFormatted => Order.CreatedAt.ToLocalTime().ToString("d MMMM yyyy 'г.', HH:mm", RuCulture);

    // ─── позиции
    public string ItemsTitle => $"Позиции · {Order.Items.Count}";
    /// <summary>
    /// Null for an empty order so the note can be hidden; for 3 items it is "3" followed by the
    /// word form Plural.Pick returns for 3.
    /// </summary>
    public string? ItemsNote => Order.Items.Count == 0
        ? null
        : $"{Order.Items.Count} {Plural.Pick(Order.Items.Count, "позиция", "позиции", "позиций")}";

    /// <summary>Промежуточный итог нужен, только если есть скидка или он отличается от итога.</summary>
    public bool ShowsSubtotal => Order.Discount > 0m || Order.Subtotal != Order.Total;

    /// <summary>
    /// Each read builds new row objects, so the view gets fresh rows after every Order change.
    /// </summary>
    public List<OrderItemRow> Items => Order.Items.Select(item => new OrderItemRow(item)).ToList();
    public bool HasItems => Order.Items.Count > 0;

    // ─── оплата
    public List<OrderPaymentRow> Payments =>
        (Order.Payments ?? new List<OrderPaymentDto>()).Select(payment => new OrderPaymentRow(payment)).ToList();
    /// <summary>
    /// Builds the whole Payments list just to count it; null Payments counts as zero.
    /// </summary>
    public bool HasPayments => Payments.Count > 0;

    // ─── мета: только то, что вообще заполнено; источник показан всегда.
    public List<OrderMetaRow> Meta
    {
        get
        {
            // Rows keep a fixed order: place, phone, address, source, completion, comment. The
            // source row is added unconditionally, so the list is never empty.
            var rows = new List<OrderMetaRow>(6);
            if (Place is { } place)
            {
                rows.Add(new OrderMetaRow("IconTable", "Место", place));
            }

            if (!string.IsNullOrWhiteSpace(Order.ClientPhone))
            {
                rows.Add(new OrderMetaRow("IconPhone", "Телефон", Order.ClientPhone));
            }

            if (!string.IsNullOrWhiteSpace(Order.DeliveryAddress))
            {
                rows.Add(new OrderMetaRow("IconTakeaway", "Адрес доставки", Order.DeliveryAddress));
            }

            rows.Add(new OrderMetaRow("IconTabOrders", "Источник", SourceTitle));

            if (Order.CompletedAt is { } completed)
            {
                rows.Add(new OrderMetaRow("IconCheckCircle", "Завершён", RuFormat.DateTime(completed)));
            }

            if (!string.IsNullOrWhiteSpace(Order.Comment))
            {
                rows.Add(new OrderMetaRow("IconEdit", "Комментарий", Order.Comment));
            }

            return rows;
        }
    }

    /// <summary>
    /// Null when there is no table number, which makes Meta skip the place row. The zone match
    /// ignores case, and any other zone, null included, reads as a table: zone "TakeAway" with
    /// table "7" gives "Вынос 7".
    /// </summary>
    private string? Place
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Order.TableNumber))
            {
                return null;
            }

            var zone = string.Equals(Order.Zone, "takeaway", System.StringComparison.OrdinalIgnoreCase) ? "Вынос" : "Стол";
            return $"{zone} {Order.TableNumber}";
        }
    }

    /// <summary>
    /// Trims and upper-cases before matching, so " qr " maps to the QR menu; an unmatched value
    /// falls back to the raw, untrimmed Source.
    /// </summary>
    private string SourceTitle => Order.Source.Trim().ToUpperInvariant() switch
    {
        "KASSA" or "CASH" or "CASHIER" => "Касса",
        "APP" or "MOBILE" => "Приложение",
        "QR" => "QR-меню",
        _ => Order.Source
    };

    /// <summary>Перечитать заказ из хранилища и подменить карточку в открытой панели.</summary>
    public async Task ReloadAsync(OrdersStore store, CancellationToken ct = default)
    {
        IsLoading = true;
        try
        {
            // Order.Id is read before the await, and the assignment notifies every property listed
            // on the order field.
            Order = await store.LoadOrderAsync(Order.Id, ct);
            // Cleared only after a successful load, so an earlier error stays visible while the
            // next reload is in progress.
            LoadError = null;
        }
        catch (OperationCanceledException)
        {
            // Сменился заказ — новый уже грузится, старый устарел сам по себе.
        }
        catch
        {
            // Показываем то, что уже есть.
            LoadError = "Не удалось обновить — показаны данные из списка";
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the loading indicator always
            // goes off.
            IsLoading = false;
        }
    }
}

public sealed class OrderItemRow
{
    public OrderItemRow(OrderItemDto item)
    {
        Name = item.Name;
        TotalFormatted = Money.Rub(item.Total);
        QuantityFormatted = $"{item.Quantity} × {Money.Rub(item.Price)}";

        var modifiers = item.Modifiers;
        // A plain comma list of modifier names; empty when Modifiers is null or has no entries.
        Modifiers = modifiers is { Count: > 0 } ? string.Join(", ", modifiers.Select(m => m.Name)) : string.Empty;
        Comment = item.Comment ?? string.Empty;

        // Модификации и комментарий — один блок подробностей, по строке на каждое.
        var modifierLine = modifiers is { Count: > 0 }
            ? string.Join(", ", modifiers.Select(m => "+ " + m.Name))
            : null;
        // Note joins modifiers and the quoted comment with a newline. Modifiers Cheese and Bacon
        // with comment "no onion" give "+ Cheese, + Bacon" then "«no onion»"; with neither, Note
        // is empty.
        var lines = new List<string>(2);
        if (modifierLine != null)
        {
            lines.Add(modifierLine);
        }

        if (Comment.Length > 0)
        {
            lines.Add($"«{Comment}»");
        }

        Note = string.Join("\n", lines);
    }

    /// <summary>Модификации и комментарий через перевод строки; пустая строка, если нечего показать.</summary>
    public string Note { get; }
    public bool HasNote => Note.Length > 0;
    public string Name { get; }
    public string QuantityFormatted { get; }
    public string TotalFormatted { get; }
    public string Modifiers { get; }
    public bool HasModifiers => Modifiers.Length > 0;
    public string Comment { get; }
    public bool HasComment => Comment.Length > 0;
}

public sealed class OrderPaymentRow
{
    public OrderPaymentRow(OrderPaymentDto payment)
    {
        IconKey = PaymentMethods.IconKey(payment.Method);
        MethodTitle = PaymentMethods.Title(payment.Method);
        AmountFormatted = Money.Rub(payment.Amount);
        StatusTitle = PaymentMethods.StatusTitle(payment.Status);
        IsPaid = PaymentMethods.IsPaid(payment.Status);
        // Trimmed and upper-cased so " pending " still sets IsPending; the paid flag and titles
        // come from PaymentMethods instead.
        var status = payment.Status.Trim().ToUpperInvariant();
        IsPending = status == "PENDING";
        IsFailed = status == "FAILED";
    }

    public string IconKey { get; }
    public string MethodTitle { get; }
    public string AmountFormatted { get; }
    public string StatusTitle { get; }
    public bool IsPaid { get; }
    /// <summary>Платёж ожидает → плашечка «ожидает».</summary>
    public bool IsPending { get; }
    /// <summary>Платёж отклонён → плашечка «ошибка».</summary>
    public bool IsFailed { get; }
}
