namespace EldeVex.Core.Printing;

/// <summary>Как касса достаёт до принтера: по сети, через очередь Windows (USB) или через COM-порт.</summary>
public enum PrinterTransport
{
    /// <summary>Сырой TCP на адрес и порт принтера (обычно 9100).</summary>
    Lan,

    /// <summary>Принтер, установленный в Windows: задание RAW через очередь печати.</summary>
    Usb,

    /// <summary>COM-порт, к которому подключена печатающая головка.</summary>
    Serial,
}
