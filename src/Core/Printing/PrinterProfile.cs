using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Printing;

/// <summary>
/// Один принтер кассы: куда слать, по каким событиям печатать, какие разделы меню
/// ему идут и как он понимает текст. Редактор настроек меняет каждое поле.
/// </summary>
public sealed class PrinterProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;

    /// <summary>IP-адрес (LAN), имя принтера Windows (USB) или имя порта (COM).</summary>
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 9100;

    [JsonConverter(typeof(TransportStorage))]
    public PrinterTransport Transport { get; set; } = PrinterTransport.Lan;

    public bool IsActive { get; set; } = true;

    public bool PrintOnAdd { get; set; }
    public bool PrintOnPayment { get; set; }

    /// <summary>Кухонный лист вместо чека: крупно, без цен.</summary>
    public bool KitchenFormat { get; set; }

    /// <summary>Пречек только по кнопке кассира. Кухонному формату не применяется.</summary>
    public bool ManualPrint { get; set; }

    /// <summary>Знаков в строке: 32 (58 мм) или 48 (80 мм).</summary>
    public int PaperChars { get; set; } = 32;

    public bool CharsetWin1251 { get; set; }

    /// <summary>Кодовая таблица принтера (ESC t).</summary>
    public int? CodePage { get; set; } = TextEncoding.Default.CodePage;

    /// <summary>Таблицу не выбирать — печатать в той, что стоит в принтере.</summary>
    public bool SkipCodePage { get; set; }

    public bool LargeFont { get; set; }
    public bool OpenCashDrawer { get; set; }
    public bool PrintAsImage { get; set; }

    /// <summary>Разделы меню, которые получает принтер; пусто — все позиции.</summary>
    public List<string> SectionNames { get; set; } = [];

    [JsonIgnore]
    public bool HasAddress => !string.IsNullOrWhiteSpace(Host);

    /// <summary>Ручная печать действует, только пока формат не кухонный.</summary>
    [JsonIgnore]
    public bool IsManualPrint => ManualPrint && !KitchenFormat;

    /// <summary>
    /// Одна печатающая головка — один ключ: два профиля на одну очередь Windows или
    /// один порт не пишут в неё одновременно.
    /// </summary>
    [JsonIgnore]
    public string AddressKey => Transport == PrinterTransport.Lan
        ? $"LAN:{Host.Trim()}:{Port}"
        : $"{Transport.Storage()}:{Host.Trim().ToUpperInvariant()}";

    /// <summary>«host:port» у сетевого принтера, имя очереди или порта у остальных.</summary>
    [JsonIgnore]
    public string AddressLabel => Transport == PrinterTransport.Lan ? $"{Host.Trim()}:{Port}" : Host.Trim();

    [JsonIgnore]
    public TextEncoding TextEncoding => new(SkipCodePage ? null : CodePage, CharsetWin1251);

    [JsonIgnore]
    public string EncodingLabel => TextEncoding.Label;

    /// <summary>
    /// Идёт ли на принтер позиция раздела. Без назначенных разделов — любая; иначе
    /// имя сравнивается без регистра и пробелов по краям.
    /// </summary>
    public bool HandlesSection(string? section)
    {
        if (SectionNames.Count == 0) return true;
        var name = section?.Trim();
        if (string.IsNullOrEmpty(name)) return false;
        return SectionNames.Any(s => string.Equals(s.Trim(), name, StringComparison.CurrentCultureIgnoreCase));
    }

    public PrinterProfile Clone()
    {
        var copy = (PrinterProfile)MemberwiseClone();
        copy.SectionNames = [.. SectionNames];
        return copy;
    }

    /// <summary>В файле транспорт хранится кодом «LAN» / «USB» / «COM».</summary>
    internal sealed class TransportStorage : JsonConverter<PrinterTransport>
    {
        public override PrinterTransport Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            PrinterTransports.Parse(reader.TokenType == JsonTokenType.String ? reader.GetString() : null);

        public override void Write(Utf8JsonWriter writer, PrinterTransport value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Storage());
    }
}
