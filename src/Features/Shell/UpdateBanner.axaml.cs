using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Shell;

/// <summary>
/// Banner that appears when a newer build is ready.
/// Self-contained — wires to <see cref="UpdateStatusViewModel"/>'s banner properties.
/// Info notice band with title and detail, a restart action
/// and an icon button that hides the banner until the next version.
/// </summary>
public partial class UpdateBanner : UserControl
{
    public UpdateBanner()
    {
        InitializeComponent();
    }
}
