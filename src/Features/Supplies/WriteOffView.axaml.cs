using Avalonia.Controls;

namespace EldeVex.Features.Supplies;

public partial class WriteOffView : UserControl
{
    public WriteOffView() => InitializeComponent();
}
