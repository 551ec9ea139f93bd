/*
 * Drives a modifier-picking dialog for one dish. The constructor wraps each of the dish's
 * modifiers in an option and subscribes to that option's changes. Toggling an option then raises
 * change notices for the total, the confirm caption and the hint. Selection exists only in the
 * options' IsSelected flags and is recomputed on each read. Confirm passes the dish and the
 * selected modifiers to the caller's callback, and Cancel calls the other callback.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;

namespace EldeVex.Features.Menu;

public sealed partial class ModifierPickViewModel : ObservableObject
{
    private readonly Action<Dish, IReadOnlyList<Modifier>> _onConfirm;
    private readonly Action _onCancel;

    public ObservableCollection<ModifierOptionViewModel> Options { get; } = [];

    public Dish Dish { get; }

    public string Title => Dish.Name;

    public string BasePriceFormatted => Money.Rub(Dish.Price);

    /// <summary>
    /// Adds the base price to the selected modifier prices. For example, a price of 300 with
    /// selections of 50 and 20 gives 370.
    /// </summary>
    public string TotalFormatted => Money.Rub(Dish.Price + Selected.Sum(m => m.Price));

    public string ConfirmTitle => $"Добавить · {TotalFormatted}";

    public string HintText
    {
        get
        {
            var n = Options.Count(o => o.IsSelected);
            return n == 0 ? "Можно добавить блюдо и без добавок." : $"Выбрано: {n}";
        }
    }

    /// <summary>
    /// Builds a new list on every access, so Confirm hands over a snapshot that later toggles don't
    /// change.
    /// </summary>
    private IReadOnlyList<Modifier> Selected =>
        Options.Where(o => o.IsSelected).Select(o => o.Modifier).ToList();

    [RelayCommand]
    private static void Toggle(ModifierOptionViewModel option)
    {
        option.IsSelected = !option.IsSelected;
    }

    [RelayCommand]
    private void Confirm()
    {
        _onConfirm(Dish, Selected);
    }

    [RelayCommand]
    private void Cancel()
    {
        _onCancel();
    }

    public ModifierPickViewModel(
        Dish dish,
        Action<Dish, IReadOnlyList<Modifier>> onConfirm,
        Action onCancel)
    {
        Dish = dish;
        _onConfirm = onConfirm;
        _onCancel = onCancel;
        foreach (var modifier in dish.Modifiers)
        {
            var option = new ModifierOptionViewModel(modifier);
            option.PropertyChanged += OnOptionChanged;
            Options.Add(option);
        }
    }

    private void OnOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes affect the total, caption and hint, so other property notices are
        // ignored.
        if (e.PropertyName != nameof(ModifierOptionViewModel.IsSelected)) return;
        OnPropertyChanged(nameof(TotalFormatted));
        OnPropertyChanged(nameof(ConfirmTitle));
        OnPropertyChanged(nameof(HintText));
    }
}
