using CommunityToolkit.Mvvm.ComponentModel;

namespace EldeVex.Features.Settings.Printing;

/// <summary>Чип раздела меню в редакторе принтера.</summary>
public sealed partial class SectionChipViewModel : ObservableObject
{
    public SectionChipViewModel(string name) => Name = name;

    public string Name { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>Выбран, но в справочнике заведения такого раздела нет.</summary>
    [ObservableProperty]
    public partial bool IsLocalOnly { get; set; }
}
