namespace EldeVex.Core.Printing;

/// <summary>
/// Чем кончилось задание печати. <see cref="Dropped"/> — кассир снял задание сам:
/// повторять его не нужно.
/// </summary>
public sealed record PrintOutcome(bool Ok, string Message, bool Dropped = false)
{
    public static readonly PrintOutcome Printed = new(true, "Напечатано");

    public static PrintOutcome Failed(string message) => new(false, message);

    /// <summary>Задание снято кассиром, не дождавшись принтера.</summary>
    public static PrintOutcome Abandoned(string message) => new(false, message, Dropped: true);
}
