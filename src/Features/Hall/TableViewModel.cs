/*
 * Holds one hall table's state for binding as toolkit-generated observable properties: number,
 * zone, normalized position, occupancy, in-app payment, total and a drag flag. Titles and the
 * screen-reader name are computed from these on each read. Every source property announces the
 * computed properties that depend on it, so bound views refresh without the text being stored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Formatting;
using EldeVex.Core.Models;

namespace EldeVex.Features.Hall;

public sealed partial class TableViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumberLabel), nameof(TableTitle), nameof(DisplayTitle), nameof(AccessibleName))]
    private int _number;

    [ObservableProperty]
    private TableZone _zone;

    [ObservableProperty]
    private double _normalizedX;

    [ObservableProperty]
    private double _normalizedY;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilled), nameof(AccessibleName))]
    private bool _isOccupied;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilled), nameof(AccessibleName))]
    private bool _isPaidFromApp;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalFormatted), nameof(AccessibleName))]
    private decimal _total;

    [ObservableProperty]
    private bool _isDragging;

    public TableViewModel(Guid id, int number, TableZone zone, double normalizedX, double normalizedY,
        bool isOccupied = false, bool isPaidFromApp = false, decimal total = 0m, string? serverId = null)
    {
        Id = id;
        ServerId = serverId;
        // Backing fields are set directly, so construction raises no change notifications.
        _number = number;
        _zone = zone;
        _normalizedX = normalizedX;
        _normalizedY = normalizedY;
        _isOccupied = isOccupied;
        _isPaidFromApp = isPaidFromApp;
        _total = total;
    }

    public Guid Id { get; }
    public string? ServerId { get; set; }

    public bool IsFilled => IsOccupied || IsPaidFromApp;
    public string TotalFormatted => Money.Rub(Total);
    public string ZonePrefix => Zone.ShortPrefix().ToUpperInvariant();
    public string ZoneTitle => Zone.Title();
    public string NumberLabel => $"№{Number}";
    public string TableTitle => $"{Zone.ShortPrefix()} {NumberLabel}";
    public string DisplayTitle => $"{Zone.ShortPrefix()} {Number}";

    public string AccessibleName
    {
        get
        {
            // Example: occupied and paid gives title, занят, total, оплачен в приложении; neither
            // gives title, свободен; paid only leaves out the free marker.
            var parts = new List<string> { DisplayTitle };
            if (IsOccupied)
            {
                parts.Add("занят");
                parts.Add(TotalFormatted);
            }
            else if (!IsPaidFromApp)
                parts.Add("свободен");

            if (IsPaidFromApp)
                parts.Add("оплачен в приложении");

            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Keeps a position inside margins so a table center stays off the hall's edges, e.g. (1.2,
    /// -0.1) becomes (0.96, 0.06).
    /// </summary>
    public static (double X, double Y) Clamp(double x, double y) =>
        (Math.Clamp(x, 0.04, 0.96), Math.Clamp(y, 0.06, 0.94));

    /// <summary>
    /// Zone carries no attribute-driven notifications, so each zone-derived string is raised here
    /// by hand.
    /// </summary>
    partial void OnZoneChanged(TableZone value)
    {
        OnPropertyChanged(nameof(ZonePrefix));
        OnPropertyChanged(nameof(ZoneTitle));
        OnPropertyChanged(nameof(TableTitle));
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(AccessibleName));
    }
}
