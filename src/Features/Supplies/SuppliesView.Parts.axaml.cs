/*
 * Builds the controls that SuppliesView hands out as rows and panels. The row builders each create
 * one design-system control and bind its properties by path name to the DataContext it later
 * receives, so the bound item needs those property names or the properties keep their defaults.
 * The other builders only construct a view with no bindings. Each call returns a new instance, so
 * no two rows share a control.
 */
using Avalonia.Controls;
using Avalonia.Data;
using EldeVex.DesignSystem;
using EldeVex.Features.Store;

namespace EldeVex.Features.Supplies;

public partial class SuppliesView : UserControl
{
    /// <summary>
    /// Title, Caption and the amount at amountPath come from whatever DataContext the row receives. The tone is set,
    /// not bound, so every row built here shows as an expense whatever the item holds.
    /// </summary>
    private static Control CreateMoneyRow(string amountPath)
    {
        var moneyRow = new MoneyRow();
        moneyRow.Bind(MoneyRow.TitleProperty, new Binding("Title"));
        moneyRow.Bind(MoneyRow.CaptionProperty, new Binding("Caption"));
        moneyRow.Bind(MoneyRow.AmountProperty, new Binding(amountPath));
        moneyRow.AmountTone = AmountTone.Negative;
        return moneyRow;
    }

    /// <summary>
    /// Unlike money rows, the label reads Name rather than Title, and the value path is fixed to
    /// TotalFormatted.
    /// </summary>
    private static Control CreateBillLine()
    {
        var billLine = new BillLine();
        billLine.Bind(BillLine.LabelProperty, new Binding("Name"));
        billLine.Bind(BillLine.DetailProperty, new Binding("Detail"));
        billLine.Bind(BillLine.ValueProperty, new Binding("TotalFormatted"));
        return billLine;
    }

    /// <summary>
    /// No bindings are set here, so any data reaches the panel through the DataContext it inherits
    /// or is given.
    /// </summary>
    private static Control CreateLedgerPanel()
    {
        return new LedgerPanel();
    }

    /// <summary>
    /// Uses the same Title path as CreateMoneyRow, but the value comes from a fixed Value path
    /// rather than a path chosen by the caller.
    /// </summary>
    private static Control CreateFactRow()
    {
        var factRow = new FactRow();
        factRow.Bind(FactRow.LabelProperty, new Binding("Title"));
        factRow.Bind(FactRow.ValueProperty, new Binding("Value"));
        return factRow;
    }

    private static Control CreateStoreProductDetailView()
    {
        return new StoreProductDetailView();
    }

    private static Control CreatePurchaseOrderDetailView()
    {
        return new PurchaseOrderDetailView();
    }

    private static Control CreateNewSupplyView()
    {
        return new NewSupplyView();
    }

    private static Control CreateWriteOffView()
    {
        return new WriteOffView();
    }

    private static Control CreateExpenseView()
    {
        return new ExpenseView();
    }
}
