using Avalonia.Controls;

namespace EldeVex.Features.Store;

public partial class PurchaseOrderDetailView : UserControl
{
    public PurchaseOrderDetailView() => InitializeComponent();
}
