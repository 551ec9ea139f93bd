namespace EldeVex.Core.Printing;

/// <summary>Как касса достаёт до принтера.</summary>
public enum PrinterTransport
{
    /// <summary>Сеть: TCP на адрес и порт принтера.</summary>
    Lan,

    /// <summary>USB через очередь печати Windows; адрес — имя принтера в системе.</summary>
    Usb,

    /// <summary>COM-порт; адрес — имя порта.</summary>
    Serial,
}
