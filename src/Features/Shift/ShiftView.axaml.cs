/*
 * Avalonia user control whose only code runs component initialization when constructed.
 */
using Avalonia.Controls;

namespace EldeVex.Features.Shift;

public partial class ShiftView : UserControl
{
    public ShiftView() => InitializeComponent();
}
