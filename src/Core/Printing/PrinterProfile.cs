namespace EldeVex.Core.Printing;

/// <summary>
/// Один принтер кассы: куда слать, что печатать (разделы меню, пречек, чек оплаты, кухня) и как
/// (ширина ленты, кодировка, шрифт, ящик). Изменяемый: редактор правит копию из <see cref="Clone"/>.
/// </summary>
public sealed class PrinterProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    /// <summary>IP или имя хоста (LAN), имя принтера в Windows (USB) или COM-порт.</summary>
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 9100;
    public PrinterTransport Transport { get; set; }
    public bool IsActive { get; set; } = true;

    public bool PrintOnAdd { get; set; }
    public bool PrintOnPayment { get; set; }
    public bool KitchenFormat { get; set; }
    public bool ManualPrint { get; set; }

    /// <summary>Символов в строке: 32 (58 мм) или 48 (80 мм).</summary>
    public int PaperChars { get; set; } = 48;
    public bool CharsetWin1251 { get; set; }
    public int? CodePage { get; set; }
    public bool SkipCodePage { get; set; }
    public bool LargeFont { get; set; }
    public bool OpenCashDrawer { get; set; }
    public bool PrintAsImage { get; set; }

    /// <summary>Разделы меню этого принтера; пусто — все.</summary>
    public List<string> SectionNames { get; set; } = new();

    public bool HasAddress => Host.Trim().Length > 0;

    /// <summary>Один принтер — один ключ, как бы ни был записан адрес.</summary>
    public string AddressKey => Transport == PrinterTransport.Lan
        ? $"lan:{Host.Trim().ToLowerInvariant()}:{Port}"
        : $"{Transport.ToString().ToLowerInvariant()}:{Host.Trim().ToLowerInvariant()}";

    public string AddressLabel => Transport == PrinterTransport.Lan ? $"{Host.Trim()}:{Port}" : Host.Trim();

    /// <summary>Печатает пречеки и чеки по кнопке; кухонный формат — никогда.</summary>
    public bool IsManualPrint => ManualPrint && !KitchenFormat;

    /// <summary>Empty SectionNames takes every section; otherwise a trimmed, case-insensitive match.</summary>
    public bool HandlesSection(string? section)
        => SectionNames.Count == 0
           || SectionNames.Any(name => string.Equals(name.Trim(), section?.Trim(), StringComparison.OrdinalIgnoreCase));

    public PrinterProfile Clone()
    {
        var copy = (PrinterProfile)MemberwiseClone();
        copy.SectionNames = SectionNames.ToList();
        return copy;
    }
}
