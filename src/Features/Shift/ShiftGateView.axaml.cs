using Avalonia.Controls;

namespace EldeVex.Features.Shift;

/// <summary>Экран-заглушка при закрытой смене. Содержимое — <c>ShiftGateView.axaml</c>.</summary>
public partial class ShiftGateView : UserControl
{
    /// <summary>
    /// DataContext must be a ShiftGateViewModel; this view never assigns it.
    /// </summary>
    public ShiftGateView()
    {
        // Loads the markup; without it the screen stays empty.
        InitializeComponent();
    }
}
