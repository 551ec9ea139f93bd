/*
 * Wraps one dish modifier for a pick list, with a selection flag that raises change notices, the
 * modifier's name, and a "+" price label built once at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;

namespace EldeVex.Features.Menu;

public sealed partial class ModifierOptionViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public ModifierOptionViewModel(Modifier modifier)
    {
        Modifier = modifier;
        PriceLabel = "+" + Money.Rub(modifier.Price);
    }

    public Modifier Modifier { get; }

    public string Name => Modifier.Name;

    public string PriceLabel { get; }

    /// <summary>
    /// A zero price gives false, but PriceLabel is still built for it.
    /// </summary>
    public bool HasPrice => Modifier.Price > 0m;
}
