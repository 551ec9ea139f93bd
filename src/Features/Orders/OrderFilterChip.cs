using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;

namespace EldeVex.Features.Orders;

/// <summary>
/// Чип-фильтр ленты со своим выделением (<see cref="IsSelected"/>).
/// </summary>
public sealed partial class OrderFilterChip(OrderStatus? status, string title) : ObservableObject
{
    /// <summary>Статус для фильтра; <see langword="null"/> — «Все».</summary>
    public OrderStatus? Status { get; } = status;

    public string Title { get; } = title;

    /// <summary>
    /// Set by OrdersViewModel.SyncChips when the store's status filter changes; the chip never sets
    /// it itself.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
