using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Features.Hall;

namespace EldeVex.Features.Menu;

/// <summary>Свободный стол в выборе, куда перенести заказ.</summary>
public sealed partial class MoveTableOptionViewModel : ObservableObject
{
    public MoveTableOptionViewModel(TableViewModel table) => Table = table;

    public TableViewModel Table { get; }

    public int Number => Table.Number;

    public string AutomationName => Table.AccessibleName;

    /// <summary>Стол выбран: заказ переносится на него.</summary>
    [ObservableProperty]
    private bool _isSelected;
}
