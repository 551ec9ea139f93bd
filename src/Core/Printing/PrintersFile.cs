namespace EldeVex.Core.Printing;

/// <summary>Принтеры кассы на диске.</summary>
public sealed class PrintersFile
{
    public List<PrinterProfile> Printers { get; set; } = new();
}
