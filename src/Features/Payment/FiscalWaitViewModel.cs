using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Formatting;
using System;

namespace EldeVex.Features.Payment;

/// <summary>
/// Экран ожидания печати чека на фискальном регистраторе: сумма и часы
/// ожидания, чтобы оператор видел, что касса не зависла.
/// </summary>
public sealed partial class FiscalWaitViewModel : ObservableObject, IDisposable
{
    private readonly DispatcherTimer _clock;
    private readonly decimal _amount;
    private readonly DateTimeOffset _startedAt = DateTimeOffset.Now;

    [ObservableProperty]
    private string _elapsedLabel = ElapsedOf(TimeSpan.Zero);

    public FiscalWaitViewModel(decimal amount)
    {
        _amount = amount;
        // This constructor starts the timer at once; only Dispose stops it, so the screen must
        // dispose the view model.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick());
    }

    /// <summary>Подпись с суммой чека.</summary>
    public string Caption
        => "Фискальный регистратор печатает чек · " + Money.Rub(_amount);

    /// <summary>Обновить подпись после смены знака валюты.</summary>
    public void ApplyCurrencySign()
        => OnPropertyChanged(nameof(Caption));

    /// <summary>Прошедшее с начала ожидания время в виде M:SS (вынесено в static для тестов).</summary>
    internal static string ElapsedOf(TimeSpan elapsed)
    {
        // A negative span clamps to 0. Minutes do not roll into hours: 125 s shows "2:05" and 3700
        // s shows "61:40".
        long value = (long)Math.Max(0, elapsed.TotalSeconds);
        return $"Ждём ответа · {value / 60}:{value % 60:00}";
    }

    private void Tick()
        => ElapsedLabel = ElapsedOf(DateTimeOffset.Now - _startedAt);

    public void Dispose()
        => _clock.Stop();
}
