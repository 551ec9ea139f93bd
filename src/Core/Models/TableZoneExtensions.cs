/*
 * Maps TableZone to Russian labels, icon keys and backend strings. Any value other than Hall or
 * Takeaway falls back to the Hall mapping.
 */
namespace EldeVex.Core.Models;

public static class TableZoneExtensions
{
    public static string Title(this TableZone zone) => zone switch
    {
        TableZone.Hall => "Зал",
        TableZone.Takeaway => "Вынос",
        _ => "Зал",
    };

    public static string ShortPrefix(this TableZone zone) => zone switch
    {
        TableZone.Hall => "Стол",
        TableZone.Takeaway => "Вынос",
        _ => "Стол",
    };

    public static string IconKey(this TableZone zone) => zone switch
    {
        TableZone.Hall => "IconZoneHall",
        TableZone.Takeaway => "IconTakeaway",
        _ => "IconZoneHall",
    };

    public static string BackendValue(this TableZone zone) => zone switch
    {
        TableZone.Hall => "hall",
        TableZone.Takeaway => "takeaway",
        _ => "hall",
    };

    /// <summary>
    /// Only "takeaway" in any case maps to Takeaway, while null or unknown text gives Hall.
    /// </summary>
    public static TableZone FromBackend(this string raw) =>
        string.Equals(raw, "takeaway", System.StringComparison.OrdinalIgnoreCase)
            ? TableZone.Takeaway
            : TableZone.Hall;
}
