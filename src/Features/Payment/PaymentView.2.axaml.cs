using Avalonia.Controls;

namespace EldeVex.Features.Payment;

/// <summary>
/// Pembayaran — pilih metode, tunai + uang pas, finalize.
/// </summary>
public partial class PaymentView : UserControl
{
    public PaymentView()
    {
        // Loads the XAML layout; without it the view stays empty.
        InitializeComponent();
    }
}
