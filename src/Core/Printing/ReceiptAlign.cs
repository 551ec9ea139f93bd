namespace EldeVex.Core.Printing;

/// <summary>Выравнивание строки чека.</summary>
public enum ReceiptAlign
{
    Left,
    Center,
    Right,
}
