/*
 * Wraps a cashier tab for the top bar, reading its title and icon key once, with selection and
 * badge count observable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;

namespace EldeVex.Features.Shell;

/// <summary>Вкладка верхней панели.</summary>
public sealed partial class TabItemViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Changing Badge also raises HasBadge, so a count of zero or below hides the badge.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBadge))] private int _badge;

    public TabItemViewModel(CashierTab tab)
    {
        Tab = tab;
        Title = tab.Title();
        IconKey = tab.IconKey();
    }

    public CashierTab Tab { get; }
    public string Title { get; }
    public string IconKey { get; }
    public bool HasBadge => Badge > 0;
}
