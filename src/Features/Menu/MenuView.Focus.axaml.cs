using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace EldeVex.Features.Menu;

public partial class MenuView : UserControl {
    private MenuViewModel? _model;

    private MenuViewModel? Model => DataContext as MenuViewModel;

    protected override void OnDataContextChanged(EventArgs e) {
        base.OnDataContextChanged(e);

        // Unsubscribe from the previous model before switching, so a replaced model no longer
        // drives focus here and isn't kept alive by this handler.
        if (_model is not null) _model.PropertyChanged -= OnModelChanged;
        _model = DataContext as MenuViewModel;
        if (_model is not null) _model.PropertyChanged += OnModelChanged;
    }

    // Move focus into a panel's primary action as soon as it opens.
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        var vm = _model;
        if (vm is null) return;

        // Only a flag turning true yields a target. Closing a panel, or any other property, leaves
        // focus alone.
        Control? target = e.PropertyName switch {
            nameof(MenuViewModel.HasModifierPick) when vm.HasModifierPick => ModifierConfirm,
            nameof(MenuViewModel.HasDetails) when vm.HasDetails => DetailsComment,
            nameof(MenuViewModel.HasMovePick) when vm.HasMovePick => MoveCancel,
            nameof(MenuViewModel.IsLeaveConfirmVisible) when vm.IsLeaveConfirmVisible => LeaveKeep,
            _ => null,
        };
        if (target is not null) {
            // Defer so the visibility flip has committed before Focus() —
            // otherwise the focus call is dropped because the control is hidden.
            Dispatcher.UIThread.Post(() => target.Focus());
        }
    }

    // Esc closes whichever panel is open.
    private void OnOverlayKeyDown(object? sender, KeyEventArgs e) {
        // When several panels are open at once, one Escape closes only one, in this order:
        // options, details, move, leave confirmation.
        if (e.Key != Key.Escape || Model is not { } vm) return;

        if (vm.ModifierPick is { } mp) mp.CancelCommand.Execute(null);
        else if (vm.Details is { } det) det.CancelCommand.Execute(null);
        else if (vm.MovePick is { } mvp) mvp.CancelCommand.Execute(null);
        else if (vm.IsLeaveConfirmVisible) vm.DismissLeaveCommand.Execute(null);
        else return;
        // Marked handled only when a panel was closed, so an Escape with nothing open keeps
        // bubbling to ancestors.
        e.Handled = true;
    }

    // Scrims only close their panel when the click landed on the scrim itself —
    // a click that bubbled up from inside the panel card (e.g. tapping a chip)
    // shouldn't dismiss the panel as a side effect.
    private void OnModifierScrimPressed(object? sender, PointerPressedEventArgs e) {
        if (!ReferenceEquals(e.Source, sender)) return;
        if (Model?.ModifierPick is { } mp) mp.CancelCommand.Execute(null);
        // Handled even when no panel is left to cancel, so the scrim press never bubbles further.
        e.Handled = true;
    }

    private void OnDetailsScrimPressed(object? sender, PointerPressedEventArgs e) {
        if (!ReferenceEquals(e.Source, sender)) return;
        if (Model?.Details is { } d) d.CancelCommand.Execute(null);
        e.Handled = true;
    }

    private void OnLeaveScrimPressed(object? sender, PointerPressedEventArgs e) {
        if (!ReferenceEquals(e.Source, sender)) return;
        if (Model is { } vm) vm.DismissLeaveCommand.Execute(null);
        e.Handled = true;
    }

    private void OnMoveScrimPressed(object? sender, PointerPressedEventArgs e) {
        if (!ReferenceEquals(e.Source, sender)) return;
        if (Model?.MovePick is { } mp) mp.CancelCommand.Execute(null);
        e.Handled = true;
    }
}
