using Avalonia.Controls;

namespace EldeVex.Features.Supplies;

public partial class NewSupplyView : UserControl
{
    public NewSupplyView() => InitializeComponent();
}
