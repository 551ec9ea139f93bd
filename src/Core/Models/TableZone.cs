namespace EldeVex.Core.Models;

/// <summary>Where a table stands: in the hall, or on the takeaway line.</summary>
public enum TableZone
{
    Hall,
    Takeaway,
}
