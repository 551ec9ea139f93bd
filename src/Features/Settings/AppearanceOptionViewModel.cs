using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using EldeVex.Core.Models;
using EldeVex.Core.Services;
using EldeVex.Features.Shell;

namespace EldeVex.Features.Settings;

/// <summary>
/// Одно из предустановленных оформлений в списке настроек.
/// </summary>
public sealed partial class AppearanceOptionViewModel : ObservableObject
{
    public AppearanceOptionViewModel(AppAppearance appearance)
    {
        Appearance = appearance;
        // The title is computed once; only IsSelected changes afterwards.
        Title = appearance.ShortTitle();
    }

    public AppAppearance Appearance { get; }

    /// <summary>
    /// Короткое имя — его показывают на большой плитке в онбординге и в списке
    /// настроек, где полное название не помещается.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Raises change notifications. Keeping a single option selected is left to whoever owns the
    /// list.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
