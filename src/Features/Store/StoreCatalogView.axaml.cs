using Avalonia.Controls;

namespace EldeVex.Features.Store;

public partial class StoreCatalogView : UserControl
{
    public StoreCatalogView() => InitializeComponent();
}
