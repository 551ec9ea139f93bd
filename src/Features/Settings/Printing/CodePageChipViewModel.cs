/*
 * Holds one selectable chip for a code page, or for no code page, with a display title and a
 * change-notifying selection flag.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

namespace EldeVex.Features.Settings.Printing;

public sealed partial class CodePageChipViewModel : ObservableObject
{
    public CodePageChipViewModel(int? page)
    {
        Page = page;
        // The number is formatted invariantly, so it reads the same in any culture; a null page
        // gets a fixed text label instead.
        Title = page.HasValue
            ? page.Value.ToString(CultureInfo.InvariantCulture)
            : "не менять";
    }

    public int? Page { get; }

    public string Title { get; }

    [ObservableProperty]
    private bool _isSelected;
}
