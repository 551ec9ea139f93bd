/*
 * Turns pointer input on a hall table into bubbling routed events and, for drags, into a new
 * normalized position on the bound TableViewModel. A left press records its origin in HallCanvas
 * coordinates and starts a long-press timer. Crossing the threshold or leaving the card switches
 * to dragging, which captures the pointer, lifts the container and follows the pointer with a
 * translate transform. Release then commits the drag or raises a tap, while the timer tick or a
 * lost capture ends the press early. The shared _isPressed and _isDragging flags decide which path
 * each later handler takes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace EldeVex.Features.Hall.Controls;

/// <summary>
/// A single table rendered on the hall canvas. It owns both gesture paths:
/// a light press-and-release raises <see cref="TableTapped"/>, pressing and
/// holding (or right-clicking) raises <see cref="TableLongPressed"/>, and
/// dragging beyond a small threshold moves the table, writing the resulting
/// layout straight onto the <see cref="TableViewModel"/> before raising
/// <see cref="TableMoved"/>.
/// </summary>
public partial class TableCard : UserControl
{
    /// <summary>
    /// Distance in canvas pixels the pointer must travel from the press origin before a press
    /// becomes a drag; moving 6 right and 6 down gives about 8.49 and starts one, while 5 and 5
    /// gives about 7.07 and does not.
    /// </summary>
    private const double DragThreshold = 8;
    private static readonly TimeSpan LongPressDelay = TimeSpan.FromMilliseconds(550);
    private readonly DispatcherTimer _longPressTimer;
    /// <summary>
    /// Stored in HallCanvas coordinates rather than card coordinates, since the card itself shifts
    /// under its translate transform during a drag.
    /// </summary>
    private Point _pressOrigin;
    /// <summary>
    /// True from a left press until release, capture loss or the long-press tick; the move, release
    /// and capture-lost handlers ignore input while it is false.
    /// </summary>
    private bool _isPressed;
    private bool _isDragging;

    public static readonly RoutedEvent<TableCardEventArgs> TableTappedEvent =
        RoutedEvent.Register<TableCard, TableCardEventArgs>(nameof(TableTapped), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<TableCardEventArgs> TableLongPressedEvent =
        RoutedEvent.Register<TableCard, TableCardEventArgs>(nameof(TableLongPressed), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<TableCardEventArgs> TableMovedEvent = RoutedEvent.Register<TableCard, TableCardEventArgs>(nameof(TableMoved), RoutingStrategies.Bubble);

    public event EventHandler<TableCardEventArgs> TableTapped
    {
        add => AddHandler(TableTappedEvent, value);
        remove => RemoveHandler(TableTappedEvent, value);
    }

    public event EventHandler<TableCardEventArgs> TableLongPressed
    {
        add => AddHandler(TableLongPressedEvent, value);
        remove => RemoveHandler(TableLongPressedEvent, value);
    }

    public event EventHandler<TableCardEventArgs> TableMoved
    {
        add => AddHandler(TableMovedEvent, value);
        remove => RemoveHandler(TableMovedEvent, value);
    }

    public TableCard()
    {
        InitializeComponent();
        // The timer is started on each left press and stopped by drag start, release, capture loss
        // or its own first tick, so it fires at most once per press.
        _longPressTimer = new DispatcherTimer { Interval = LongPressDelay }; _longPressTimer.Tick += OnLongPressTick;
    }

    private TableViewModel? Table => DataContext as TableViewModel;

    // ------------------------------------------------------------------
    // Compactness
    //
    // Below this width the table number switches to its compact font size.
    // ------------------------------------------------------------------

    private const double CompactBelow = 100;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // A card 90 wide gets the compact class; at 100 or wider the class is removed.
        Number.Classes.Set("compact", e.NewSize.Width < CompactBelow);
    }

    // ------------------------------------------------------------------
    // Pointer input
    //
    // The presses are handled here and re-raised as routed events so the
    // page binds on the card rather than on each shape inside it.
    // ------------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsRightButtonPressed)
        {
            // A right press raises the long-press event at once, without starting the timer or
            // needing a canvas ancestor.
            RaiseTableEvent(TableLongPressedEvent);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;
        // Without a HallCanvas ancestor the press is left unhandled and no press state is
        // recorded.
        if (this.FindAncestorOfType<HallCanvas>() is not { } canvas) return;
        _pressOrigin = e.GetPosition(canvas);
        _isPressed = true;
        _isDragging = false;
        _longPressTimer.Start();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (!_isPressed) return;
        if (this.FindAncestorOfType<HallCanvas>() is not { } canvas) return;
        var position = e.GetPosition(canvas);
        var dx = position.X - _pressOrigin.X;
        var dy = position.Y - _pressOrigin.Y;

        if (!_isDragging)
        {
            if (Math.Sqrt((dx * dx) + (dy * dy)) < DragThreshold) return;
            BeginDrag(e.Pointer);
        }
        // The offset is measured from the press origin rather than from the previous move, so the
        // card tracks the pointer without accumulating steps.
        RenderTransform = new TranslateTransform(dx, dy);
        e.Handled = true;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);

        // Leaving the card while pressed starts the drag at once, so capture keeps move events
        // arriving even before the threshold is crossed.
        if (_isPressed && !_isDragging)
            BeginDrag(e.Pointer);
    }

    private void BeginDrag(IPointer pointer)
    {
        _isDragging = true;
        _longPressTimer.Stop();
        pointer.Capture(this);
        if (Table is { } table) table.IsDragging = true;
        SetContainerZIndex(1);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (!_isPressed) return;
        _longPressTimer.Stop();
        // _isPressed is cleared before capture is released, so if that raises OnPointerCaptureLost
        // it returns early instead of cancelling the drag before CommitDrag runs.
        _isPressed = false;

        if (_isDragging)
        {
            e.Pointer.Capture(null);
            CommitDrag(e);
        }
        else
        {
            RaiseTableEvent(TableTappedEvent);
        }

        _isDragging = false;
        e.Handled = true;
    }

    /// <summary>
    /// Ends an interrupted press by cancelling the drag rather than committing it, so the view
    /// model position stays unchanged.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);

        if (!_isPressed) return;
        _longPressTimer.Stop();
        _isPressed = false;
        _isDragging = false;
        RenderTransform = null;
        SetContainerZIndex(0);
        if (Table is { } table) table.IsDragging = false;
    }

    // ------------------------------------------------------------------
    // Stacking across cards
    //
    // A card being dragged lifts its item container above its neighbours.
    // ------------------------------------------------------------------

    private void SetContainerZIndex(int value)
    {
        // Parent is the container holding the card among its neighbours; 1 lifts it during a drag
        // and 0 restores it.
        if (Parent is Control container) container.ZIndex = value;
    }

    private void OnLongPressTick(object? sender, EventArgs e)
    {
        _longPressTimer.Stop();
        if (_isDragging) return;
        // Clearing the press makes the following release return early, so a long press is never
        // also reported as a tap, and later moves cannot start a drag.
        _isPressed = false;
        RaiseTableEvent(TableLongPressedEvent);
    }

    private void CommitDrag(PointerReleasedEventArgs e)
    {
        if (this.FindAncestorOfType<HallCanvas>() is not { } canvas ||
            Table is not { } table)
        {
            RenderTransform = null;
            return;
        }

        var release = e.GetPosition(canvas);
        // Dividing by at least 1 keeps a zero-sized canvas from producing infinite deltas. For an
        // 800-wide canvas and a 200-pixel move, deltaX is 0.25, so a table at 0.5 is passed to
        // Clamp as 0.75.
        var width = Math.Max(canvas.Bounds.Width, 1);
        var height = Math.Max(canvas.Bounds.Height, 1);
        var deltaX = (release.X - _pressOrigin.X) / width;
        var deltaY = (release.Y - _pressOrigin.Y) / height;

        var (normalizedX, normalizedY) = TableViewModel.Clamp(table.NormalizedX + deltaX, table.NormalizedY + deltaY);

        // The transform is removed before the new position is written, so the drag offset is not
        // added on top of the moved layout.
        RenderTransform = null;
        SetContainerZIndex(0);
        table.NormalizedX = normalizedX;
        table.NormalizedY = normalizedY;
        table.IsDragging = false;
        RaiseTableEvent(TableMovedEvent);
    }

    // ------------------------------------------------------------------
    // Routed events
    // ------------------------------------------------------------------

    private void RaiseTableEvent(RoutedEvent<TableCardEventArgs> routedEvent)
    {
        // When DataContext is not a TableViewModel, no event of any kind is raised.
        if (Table is not { } table) return;
        RaiseEvent(new TableCardEventArgs(routedEvent, table));
    }
}
