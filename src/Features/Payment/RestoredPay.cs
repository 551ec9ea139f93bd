using EldeVex.Core.Models;

namespace EldeVex.Features.Payment;

/// <summary>
/// Сохранённые параметры оформления чека для проведения синхронизации.
/// Способ оплаты, разбивка и полученные наличные необязательны.
/// </summary>
public sealed record RestoredPay(
    PaymentMethod? Method, MixedPaymentSplit? Split, int DiscountPercent, decimal? CashReceived);
