using CommunityToolkit.Mvvm.ComponentModel;

namespace EldeVex.Features.Settings;

/// <summary>Чип категории меню на ТВ.</summary>
public sealed partial class MenuBoardCategoryViewModel : ObservableObject
{
    public MenuBoardCategoryViewModel(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }

    /// <summary>
    /// Only selection changes; Id and Name stay fixed for the chip's lifetime.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
