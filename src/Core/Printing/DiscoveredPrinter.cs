namespace EldeVex.Core.Printing;

public sealed record DiscoveredPrinter(string Name, string Host, int Port, string ServiceType)
{
    /// <summary>
    /// Port 0 gives "usb:" plus Host, e.g. "usb:Office"; the prefix keeps an installed-printer name
    /// from reading like a LAN "host:port" id.
    /// </summary>
    public string Id => Transport == PrinterTransport.Usb ? "usb:" + Host : $"{Host}:{Port}";

    // The device kind is derived from the port, not a stored field: port == 0 ⇒ USB, else LAN.
    public PrinterTransport Transport => Port == 0 ? PrinterTransport.Usb : PrinterTransport.Lan;

    // Label a record by what it actually is. A LAN printer prints as "host:port" (Id format);
    // a USB one is a bare installed-printer name with no meaningful port to show.
    public string AddressLabel => Port == 0 ? Host : $"{Host}:{Port}";
}
