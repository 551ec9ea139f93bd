/*
 * A user control whose content comes entirely from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Menu;

public partial class MenuView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the control's markup; without this call the control shows nothing.
    /// </summary>
    public MenuView() => InitializeComponent();
}
