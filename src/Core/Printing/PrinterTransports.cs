namespace EldeVex.Core.Printing;

/// <summary>
/// Storage and Parse round-trip: Usb ↔ "USB", Serial ↔ "COM", Lan ↔ "LAN". Parse also accepts
/// "SERIAL", ignores case and outer spaces, and maps null or any other text to Lan.
/// </summary>
public static class PrinterTransports
{
    /// <summary>Transports in the order a cashier meets them in the settings.</summary>
    public static readonly PrinterTransport[] All =
    [
        PrinterTransport.Lan,
        PrinterTransport.Usb,
        PrinterTransport.Serial,
    ];

    /// <summary>Name of the transport as the cashier sees it.</summary>
    public static string Title(this PrinterTransport transport) => transport switch
    {
        PrinterTransport.Usb => "USB",
        PrinterTransport.Serial => "COM-порт",
        _ => "Wi-Fi / LAN",
    };

    /// <summary>
    /// What the host means in this mode: an address on the network, the name of
    /// a printer Windows already installed, or the number of the port the head
    /// is wired to.
    /// </summary>
    public static string AddressTitle(this PrinterTransport transport) => transport switch
    {
        PrinterTransport.Usb => "Принтер Windows",
        PrinterTransport.Serial => "Порт",
        _ => "IP-адрес",
    };

    /// <summary>
    /// Sample values in the form each mode expects: a Windows queue name, a port name, an IPv4
    /// address.
    /// </summary>
    public static string AddressPlaceholder(this PrinterTransport transport) => transport switch
    {
        PrinterTransport.Usb => "POS-58",
        PrinterTransport.Serial => "COM3",
        _ => "192.168.1.87",
    };

    /// <summary>Stored in <c>printers.transport</c>; readable as the old "LAN" too.</summary>
    public static string Storage(this PrinterTransport transport) => transport switch
    {
        PrinterTransport.Usb => "USB",
        PrinterTransport.Serial => "COM",
        _ => "LAN",
    };

    /// <summary>Older venues saved "LAN"; anything unrecognised is still a network printer.</summary>
    public static PrinterTransport Parse(string? raw) => raw?.Trim().ToUpperInvariant() switch
    {
        "USB" => PrinterTransport.Usb,
        "COM" or "SERIAL" => PrinterTransport.Serial,
        _ => PrinterTransport.Lan,
    };
}
