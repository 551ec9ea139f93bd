using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Shell;

/// <summary>Domain-specific mapping for fiscal strip items into the DS notice band.</summary>
public class FiscalBanner : UserControl
{
    public FiscalBanner()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With loadXaml false the markup is never loaded, so the control stays empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }
}
