/*
 * Code-behind for a supplies view that moves keyboard focus into two detail overlays and closes
 * them on a scrim press or the Enter key. When the data context changes, it moves its change
 * handlers from the old view model and its Shop to the new one. When a selection or a product
 * detail opens, it queues focus on the matching done button. Scrim presses and Enter keys run the
 * close commands on the view model or its Shop.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace EldeVex.Features.Supplies;

public partial class SuppliesView : UserControl
{
    /// <summary>
    /// Holds the instance the handlers were attached to, so they can be detached from that instance
    /// once DataContext has already changed.
    /// </summary>
    private SuppliesViewModel? _model;

    public SuppliesView() => InitializeComponent();

    private SuppliesViewModel? Model => DataContext as SuppliesViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching first keeps a replaced view model from still calling into this view.
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
            _model.Shop.PropertyChanged -= OnShopChanged;
        }
        _model = DataContext as SuppliesViewModel;
        if (_model is not null)
        {
            _model.PropertyChanged += OnModelChanged;
            _model.Shop.PropertyChanged += OnShopChanged;
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SuppliesViewModel.HasSelection))
        {
            if (_model is { HasSelection: true })
            {
                // Focus is queued on the UI thread instead of set at once, so it runs after the
                // current change notification has finished.
                Dispatcher.UIThread.Post(() => DetailDone.Focus());
            }
        }
    }

    private void OnShopChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EldeVex.Features.Store.StoreViewModel.HasProductDetail))
        {
            if (_model?.Shop is { HasProductDetail: true })
            {
                Dispatcher.UIThread.Post(() => ProductDone.Focus());
            }
        }
    }

    private void OnProductScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press that landed on the scrim itself counts as a dismiss.
        if (!ReferenceEquals(e.Source, sender)) return;
        Model?.Shop.CloseProductCommand.Execute(null);
        e.Handled = true;
    }

    private void OnProductKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter closes only while the product detail is open; otherwise the key is left unhandled.
        if (e.Key == Key.Enter && Model?.Shop is { HasProductDetail: true })
        {
            Model.Shop.CloseProductCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnDetailScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press that bubbled up from a child of the scrim is ignored.
        if (!ReferenceEquals(e.Source, sender)) return;
        Model?.CloseSupplyCommand.Execute(null);
        e.Handled = true;
    }

    private void OnDetailKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Model is { HasSelection: true })
        {
            Model.CloseSupplyCommand.Execute(null);
            e.Handled = true;
        }
    }
}
