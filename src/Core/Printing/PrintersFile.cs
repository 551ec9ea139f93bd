namespace EldeVex.Core.Printing;

/// <summary>Принтеры кассы на диске (printers.json).</summary>
public sealed class PrintersFile
{
    public List<PrinterProfile> Printers { get; set; } = [];
}
