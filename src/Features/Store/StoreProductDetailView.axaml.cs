/*
 * Backs an Avalonia user control whose constructor builds its visual tree from the XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EldeVex.DesignSystem;
using EldeVex.Services;

namespace EldeVex.Features.Store;

public partial class StoreProductDetailView : UserControl
{
    /// <summary>
    /// InitializeComponent must run before any code touches the controls declared in the markup.
    /// </summary>
    public StoreProductDetailView() => InitializeComponent();
}
