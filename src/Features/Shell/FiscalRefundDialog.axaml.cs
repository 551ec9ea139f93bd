/*
 * Avalonia user control whose constructor just loads the layout declared in its paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Shell;

public partial class FiscalRefundDialog : UserControl
{
    public FiscalRefundDialog()
    {
        InitializeComponent();
    }
}
