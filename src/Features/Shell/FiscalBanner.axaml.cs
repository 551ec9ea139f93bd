using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Shell;

/// <summary>Domain-specific mapping for fiscal strip items into the DS notice band.</summary>
public partial class FiscalBanner : UserControl
{
    public FiscalBanner()
    {
        InitializeComponent();
    }
}
