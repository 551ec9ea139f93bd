using Avalonia.Controls;
using EldeVex.Features.Hall.Controls;

namespace EldeVex.Features.Hall;

/// <summary>Схема зала. Содержимое — <c>HallView.axaml</c>; жесты карточек столов уходят в HallViewModel.</summary>
public partial class HallView : UserControl
{
    public HallView()
    {
        InitializeComponent();
        AddHandler(TableCard.TableTappedEvent, (_, e) => Hall?.TapTable(e.Table));
        AddHandler(TableCard.TableLongPressedEvent, (_, e) => Hall?.HoldTable(e.Table));
        AddHandler(TableCard.TableMovedEvent, (_, e) => _ = Hall?.MoveTableAsync(e.Table));
    }

    private HallViewModel? Hall => DataContext as HallViewModel;
}
