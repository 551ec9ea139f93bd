/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace EldeVex.Features.Shell;

public partial class ShellView : UserControl
{
    public ShellView()
    {
        // Loads the paired XAML; without this call the view stays empty.
        InitializeComponent();
    }
}
