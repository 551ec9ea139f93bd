/*
 * Decides whether a shift may be opened from the optional settings' ShiftOpenDenied flag and
 * exposes a matching message. When settings report a change to that flag, it re-raises change
 * notifications for CanOpenShift and Message so bindings refresh. The GoToShift command only
 * invokes the supplied navigation callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Services;

namespace EldeVex.Features.Shift;

public sealed partial class ShiftGateViewModel : ObservableObject
{
    private readonly Action _goToShift;
    private readonly AppSettings? _settings;

    public ShiftGateViewModel(Action goToShift, AppSettings? settings = null)
    {
        _goToShift = goToShift;
        _settings = settings;
        if (settings is not null)
            settings.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppSettings.ShiftOpenDenied))
                {
                    OnPropertyChanged(nameof(CanOpenShift));
                    OnPropertyChanged(nameof(Message));
                }
            };
    }

    /// <summary>
    /// Without settings, or with the flag false, opening is allowed; only an explicit true denies
    /// it.
    /// </summary>
    public bool CanOpenShift => _settings?.ShiftOpenDenied != true;

    public string Message => CanOpenShift
        ? "Откройте смену, чтобы перейти в\u00A0зал и\u00A0принимать\u00A0заказы."
        : "Открывать смену на кассе запрещено настройками заведения. " +
          "Попросите владельца включить право «Открывать смену» в админке: " +
          "«Пользователи» → «Права ролей».";

    [RelayCommand]
    private void GoToShift() => _goToShift();
}
