using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using EldeVex.Core.Services;
using QRCoder;

namespace EldeVex.Features.CustomerDisplay;

/// <summary>Экран гостя: покой, заказ, оплата с QR, чек (<see cref="GuestScreen"/>).</summary>
public partial class GuestView : UserControl
{
    /// <summary>Строка QR → картинка; пустая строка или сбой — без картинки.</summary>
    public static readonly IValueConverter QrImage = new FuncValueConverter<string?, Bitmap?>(payload =>
    {
        if (payload is not { Length: > 0 }) return null;
        try
        {
            using var data = new QRCodeGenerator().CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            using var stream = new MemoryStream(new PngByteQRCode(data).GetGraphic(8, true));
            return new Bitmap(stream);
        }
        catch (Exception e)
        {
            AppLog.Warn("display", "QR не построен: " + e.Message);
            return null;
        }
    });

    public GuestView()
    {
        InitializeComponent();
    }
}
