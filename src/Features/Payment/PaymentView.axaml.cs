using Avalonia.Controls;

namespace EldeVex.Features.Payment;

/// <summary>
/// Оплата: способ, наличные и сдача, чек.
/// </summary>
public partial class PaymentView : UserControl
{
    public PaymentView()
    {
        // Loads the XAML layout; without it the view stays empty.
        InitializeComponent();
        // The rows, chips and bill lines are the code templates beside this class.
        MethodList.ItemTemplate = MethodRowTemplate;
        MethodList.ItemsPanel = LedgerPanelTemplate;
        CashChipList.ItemTemplate = ChipTemplate;
        CashChipList.ItemsPanel = ChipPanelTemplate;
        DiscountChipList.ItemTemplate = ChipTemplate;
        DiscountChipList.ItemsPanel = ChipPanelTemplate;
        BillList.ItemTemplate = BillLineTemplate;
        BillList.ItemsPanel = LedgerPanelTemplate;
    }
}
