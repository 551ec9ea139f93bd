using Avalonia.Controls;

namespace EldeVex.Features.Shell;

/// <summary>
/// Баннер печати над всем приложением (<see cref="PrintStatusViewModel"/>). Обычный показывает
/// текст ожидания печати. Срочный выводит «Повторить / Не печатать». После «Не печатать»
/// появляется полоса подтверждения «Не печатать / Отмена».
/// </summary>
public partial class PrintBanner : UserControl
{
   public PrintBanner()
   {
      // Loads the markup, whose compiled bindings expect a PrintStatusViewModel as DataContext.
      InitializeComponent();
   }
}
