using EldeVex.Core.Models;
using EldeVex.Features.Hall;

namespace EldeVex.Services;

/// <summary>
/// Where a table sits on the map. Each zone numbers its tables independently, so
/// the default grid keys off the number within the zone, the same number kept in
/// <see cref="TableViewModel.Number"/>. A table without a position gets a slot in
/// its zone's grid instead of all landing at [0,0].
/// </summary>
public static class TableLayout
{
    private const int Columns = 4;

    /// <summary>
    /// The lowest number, starting at 1, that no table of this zone uses yet.
    /// Numbering is per zone, so a Hall table and a takeaway table may both be #1.
    /// </summary>
    public static int NextFreeNumber(IEnumerable<TableViewModel> tables, TableZone zone)
    {
        // Numbers used in other zones are ignored. For example, Hall tables 1, 2 and 4 give 3.
        var taken = tables.Where(t => t.Zone == zone).Select(t => t.Number).ToHashSet();
        var number = 1;
        while (taken.Contains(number)) number++;
        return number;
    }

    /// <summary>
    /// Grid cell for a number within a zone: four per row, rows stacked within the
    /// zone band (Hall above, other zones below).
    /// </summary>
    public static (double X, double Y) GridPosition(int number, TableZone zone)
    {
        // Numbers 0 and below map to the first cell.
        var index = Math.Max(number - 1, 0);
        var col = index % Columns;
        var row = index / Columns;
        var bandTop = zone == TableZone.Hall ? 0.22 : 0.65;
        // Hall #6: index 5, col 1, row 1 gives (0.40, 0.42). Y is clamped at 0.90, so Hall tables
        // from #17 and takeaway tables from #9 all share the bottom row.
        return (
            Math.Clamp(0.18 + col * 0.22, 0.08, 0.92),
            Math.Clamp(bandTop + row * 0.20, 0.10, 0.90));
    }

    /// <summary>
    /// Keeps a position from the backend when both coordinates are finite and in
    /// (0, 1]; otherwise returns the zone grid default with Synthetic set, so the
    /// caller can push it back.
    /// </summary>
    public static (double X, double Y, bool Synthetic) Normalize(
        double x, double y, int number, TableZone zone)
    {
        // Exactly 0 counts as unset, NaN and infinity are rejected, and 1 is kept. If either axis
        // fails, both axes take the grid default.
        var xOk = double.IsFinite(x) && x is > 0 and <= 1;
        var yOk = double.IsFinite(y) && y is > 0 and <= 1;
        if (xOk && yOk) return (x, y, Synthetic: false);
        var (gx, gy) = GridPosition(number, zone);
        return (gx, gy, Synthetic: true);
    }
}
