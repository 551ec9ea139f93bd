using Avalonia.Controls;

namespace EldeVex.Features.Store;

public partial class StoreCartView : UserControl
{
    public StoreCartView() => InitializeComponent();
}
