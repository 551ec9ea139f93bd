using CommunityToolkit.Mvvm.ComponentModel;

namespace EldeVex.Features.Auth;

/// <summary>
/// One cell of the code input.
/// </summary>
public sealed partial class CodeCellViewModel : ObservableObject
{
    /// <summary>
    /// Raises IsFilled too; it is computed from Value and never notifies itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilled))]
    private string _value = string.Empty;

    [ObservableProperty]
    private bool _isCurrent;

    public bool IsFilled => Value.Length > 0;
}
