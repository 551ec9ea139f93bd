using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;

namespace EldeVex.Features.Settings;

/// <summary>Один режим экрана гостя в списке настроек.</summary>
public sealed partial class CustomerDisplayModeOptionViewModel : ObservableObject
{
    /// <summary>
    /// Every value but Off, Broadcast and Display, even an undefined cast number, falls to the
    /// discard arm and shows as the second monitor.
    /// </summary>
    public CustomerDisplayModeOptionViewModel(CustomerDisplayMode mode)
    {
        Mode = mode;
        (Icon, Title, Caption) = mode switch
        {
            CustomerDisplayMode.Off => ("IconClose", "Выключен", "Заказ гостю не показывается"),
            CustomerDisplayMode.Broadcast => ("IconSync", "Транслировать", "Заказ видят экраны гостя на других устройствах"),
            CustomerDisplayMode.Display => ("IconTable", "Это устройство — экран гостя", "Показывать заказ другой кассы"),
            _ => ("IconStorefront", "Второй монитор", "Экран гостя на мониторе этой кассы"),
        };
    }

    public CustomerDisplayMode Mode { get; }

    /// <summary>Ключ иконки для <see cref="EldeVex.DesignSystem.IconLibrary"/>.</summary>
    public string Icon { get; }
    public string Title { get; }
    public string Caption { get; }

    /// <summary>
    /// Only selection changes; the icon and texts are fixed by Mode.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
