/*
 * A button-based feed row that keeps its own selected state. Setting IsSelected toggles the
 * :selected pseudo-class and, when an automation peer already exists, raises a selection-item
 * change on it. The row's peer is a button peer that also acts as a selection item: it reads
 * selection from the row, and its Select and AddToSelection perform a click.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;

namespace EldeVex.Features.Orders.Controls;

/// <summary>
/// Строка ленты — <see cref="Button"/> со своим выделением: <see cref="IsSelected"/>
/// ставит псевдокласс <c>:selected</c>, а пир автоматизации отдаёт его как
/// выделение элемента.
/// </summary>
public sealed class OrderFeedRow : Button
{
    /// <summary>Выделение строки; задаётся снаружи и включает <c>:selected</c>.</summary>
    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<OrderFeedRow, bool>(nameof(IsSelected));

    static OrderFeedRow()
    {
        // Registered once in the static constructor, this class handler sends every instance's
        // IsSelected changes through OnIsSelectedChanged.
        IsSelectedProperty.Changed.AddClassHandler<OrderFeedRow>((row, e) => row.OnIsSelectedChanged(e));
    }

    /// <summary>
    /// Styles are looked up under Button's type instead of OrderFeedRow's, so the row takes the
    /// existing Button theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new OrderFeedRowAutomationPeer(this);

    /// <summary>Выбор строки из автоматизации — как щелчок.</summary>
    internal void Choose() => OnClick();

    private void OnIsSelectedChanged(AvaloniaPropertyChangedEventArgs e)
    {
        PseudoClasses.Set(":selected", IsSelected);
        // FromElement gives null until a peer has been created, so the event is raised only once
        // automation has asked for this row.
        ControlAutomationPeer.FromElement(this)?
            .RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, e.OldValue, e.NewValue);
    }

    private sealed class OrderFeedRowAutomationPeer(OrderFeedRow owner) : ButtonAutomationPeer(owner), ISelectionItemProvider
    {
        private OrderFeedRow Row => (OrderFeedRow)Owner!;

        public bool IsSelected => Row.IsSelected;

        public ISelectionProvider? SelectionContainer => null;

        public void Select() => Row.Choose();

        public void AddToSelection() => Row.Choose();

        public void RemoveFromSelection() { }
    }
}
