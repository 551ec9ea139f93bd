using Avalonia.Controls;
using Avalonia.Input;
using EldeVex.Shell;

namespace EldeVex.Features.Supplies;

public partial class SuppliesView : UserControl
{
    /// <summary>
    /// Loads the paired AXAML markup; without it the control shows nothing.
    /// </summary>
    public SuppliesView() => InitializeComponent();
}
