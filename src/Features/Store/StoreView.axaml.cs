// Вид магазина. Зоны в одном окне кассы: поставщики, каталог, корзина и свои заказы;
// видимая панель переключается привязками.
using Avalonia.Controls;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Store;

public partial class StoreView : UserControl
{
    /// <summary>
    /// DataContext must be a StoreViewModel, since the XAML uses compiled bindings.
    /// </summary>
    public StoreView()
    {
        InitializeComponent();
    }
}
