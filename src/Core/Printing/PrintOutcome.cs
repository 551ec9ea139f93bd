namespace EldeVex.Core.Printing;

/// <summary>
/// Чем кончилась печать листа: напечатан, не напечатан (с причиной для кассира) или снят с
/// очереди без печати.
/// </summary>
public sealed record PrintOutcome(bool Ok, string? Message = null, bool Dropped = false)
{
    public static PrintOutcome Failed(string message) => new(false, message);
}
