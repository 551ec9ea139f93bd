/*
 * Constructs the settings control by loading its Avalonia markup first, then calling
 * UseCodeTemplates.
 */
using Avalonia.Controls;

namespace EldeVex.Features.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        UseCodeTemplates();
    }
}
