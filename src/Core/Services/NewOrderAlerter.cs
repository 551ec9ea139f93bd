namespace EldeVex.Core.Services;

/// <summary>
/// Звук нового заказа: звенит, когда в настройках включён «Звук нового заказа».
/// Звуковой файл не нужен: на Windows — сигнал динамика, в других системах — звонок терминала.
/// </summary>
public sealed class NewOrderAlerter
{
    private readonly AppSettings _settings;

    public NewOrderAlerter(AppSettings settings, OrdersStore orders)
    {
        _settings = settings;
        orders.OrderArrived += _ => Notify();
    }

    /// <summary>Новый заказ или позиции от официанта.</summary>
    public void Notify()
    {
        if (_settings.SoundOnNewOrder) Play();
    }

    /// <summary>Звенит всегда: кнопка проверки звука в настройках.</summary>
    public void Play() => _ = Task.Run(() =>
    {
        try
        {
            if (OperatingSystem.IsWindows()) Console.Beep(880, 250);
            else Console.Beep();
        }
        catch (Exception ex)
        {
            AppLog.Warn("sound", "звук не проигран: " + ex.Message);
        }
    });
}
