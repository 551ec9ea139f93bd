/*
 * Holds one supplier tile's fixed display data, worked out once in the constructor. It also has
 * two bindable flags, Visible and IsBrowsing, that the store screen changes later.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EldeVex.Features.Store;

/// <summary>One supplier tile of the store screen.</summary>
public partial class SupplierTileViewModel : ObservableObject
{
    public SupplierTileViewModel(string name, Uri? logoUrl, string summary, string tagsText)
    {
        Name = name;
        LogoUrl = logoUrl;
        // The first character of the trimmed name, upper-cased: "  kyiv" gives "K". A null, empty
        // or whitespace-only name gives an empty initial, so the [..1] slice never runs on an
        // empty string.
        Initial = string.IsNullOrWhiteSpace(name) ? "" : name.Trim()[..1].ToUpperInvariant();
        Summary = summary;
        TagsText = tagsText;
    }

    public string Name { get; }

    public Uri? LogoUrl { get; }

    public bool HasLogo => LogoUrl is not null;

    public string Initial { get; }

    public string Summary { get; }

    public string TagsText { get; }

    public bool HasTags => !string.IsNullOrEmpty(TagsText);

    [ObservableProperty]
    private bool visible = true;

    [ObservableProperty]
    private bool isBrowsing;

    /// <summary>
    /// Sets the generated property, so only a real change raises PropertyChanged.
    /// </summary>
    public void ApplyBrowsing(bool value)
    {
        IsBrowsing = value;
    }
}
