namespace EldeVex.Features.Supplies;

/// <summary>
/// A payment source a supply can be paid from. Observable so the
/// selection updates the moment <see cref="IsSelected"/> flips.
/// </summary>
public sealed partial class SupplyPaymentOption : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public SupplyPaymentOption(Core.Models.SupplyPaymentSource source)
    {
        Source = source;
        // Computed once; Source is get-only, so Title cannot go stale.
        Title = EldeVex.Core.Models.SupplyPaymentSources.ShortTitle(source);
    }

    public Core.Models.SupplyPaymentSource Source { get; }
    public string Title { get; }

    /// <summary>
    /// Generates IsSelected with change notification, which is why the class must stay partial.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;
}
