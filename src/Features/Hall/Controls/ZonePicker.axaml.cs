using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using EldeVex.Core.Models;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Hall.Controls;

/// <summary>
/// The hall/takeaway zone switch: one segment per zone over a sliding pill, each segment with a
/// count badge that shows only while its count is positive.
/// </summary>
public partial class ZonePicker : UserControl
{
    /// <summary>
    /// Two-way by default, so a segment click writes the zone back to whatever is bound to this
    /// property.
    /// </summary>
    public static readonly StyledProperty<TableZone> SelectedZoneProperty =
        AvaloniaProperty.Register<ZonePicker, TableZone>(nameof(SelectedZone), TableZone.Hall, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<int> HallBadgeProperty =
        AvaloniaProperty.Register<ZonePicker, int>(nameof(HallBadge));

    public static readonly StyledProperty<int> TakeawayBadgeProperty =
        AvaloniaProperty.Register<ZonePicker, int>(nameof(TakeawayBadge));

    private readonly Dictionary<TableZone, Button> _buttons = [];
    private readonly Dictionary<TableZone, CountBadge> _badges = [];

    public ZonePicker()
    {
        InitializeComponent();
        BuildSegments();
        // Every layout pass of the segments re-places the pill without animation, so it follows
        // resizes and the first real measurement.
        Segments.LayoutUpdated += (_, _) => UpdatePill(animate: false);
    }

    public TableZone SelectedZone { get => GetValue(SelectedZoneProperty); set => SetValue(SelectedZoneProperty, value); }

    public int HallBadge { get => GetValue(HallBadgeProperty); set => SetValue(HallBadgeProperty, value); }

    public int TakeawayBadge { get => GetValue(TakeawayBadgeProperty); set => SetValue(TakeawayBadgeProperty, value); }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == SelectedZoneProperty)
        {
            UpdateSelection();
        }
        else if (change.Property == HallBadgeProperty)
        {
            UpdateBadge(TableZone.Hall, HallBadge);
        }
        else if (change.Property == TakeawayBadgeProperty)
        {
            UpdateBadge(TableZone.Takeaway, TakeawayBadge);
        }
    }

    private void BuildSegments()
    {
        // The declaration order of the zones sets their order from left to right.
        foreach (TableZone zone in Enum.GetValues<TableZone>())
        {
            TextBlock label = new()
            {
                Text = zone.Title(), // never raw TableZone.ToString()
                VerticalAlignment = VerticalAlignment.Center,
            };

            label.Classes.Add("zoneLabel");

            CountBadge badge = new()
            {
                IsVisible = false, // hidden until the count is positive
                VerticalAlignment = VerticalAlignment.Center,
            };

            StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(label);
            content.Children.Add(badge);

            Button button = new() { Content = content };
            button.Classes.Add("segment");
            Avalonia.Automation.AutomationProperties.SetName(button, zone.Title());
            TableZone captured = zone;
            // Setting the zone that is already selected raises no change, so the pill does not
            // move.
            button.Click += (_, _) => SelectedZone = captured;

            _buttons[zone] = button;
            _badges[zone] = badge;
            Segments.Children.Add(button);
        }

        // A default value raises no property change, so the initial Hall selection is applied
        // here. The pill update returns early until the segments are measured.
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        foreach ((TableZone zone, Button button) in _buttons)
        {
            // The "selected" class switches the foreground and suppresses the hover layer in the
            // styles.
            button.Classes.Set("selected", zone == SelectedZone);
        }

        UpdatePill(animate: true);
    }

    private void UpdateBadge(TableZone zone, int count)
    {
        if (!_badges.TryGetValue(zone, out CountBadge? badge))
        {
            return;
        }

        // Zero or negative counts hide the badge, but the count is still stored.
        badge.IsVisible = count > 0;
        badge.Count = count;
    }

    private void UpdatePill(bool animate)
    {
        // A zone value with no segment leaves the pill where it is.
        if (!_buttons.TryGetValue(SelectedZone, out Button? selected))
        {
            return;
        }

        // The button's bounds are in the StackPanel's coordinates, which share the canvas's
        // origin in the same grid cell, so they carry straight over.
        Rect target = selected.Bounds.Deflate(new Thickness(2, 4));

        // Before the first measure the bounds are zero, and deflating by 2 and 4 leaves a negative
        // width, so nothing is placed yet.
        if (target.Width <= 0)
        {
            return; // unmeasured; the first real LayoutUpdated places the pill
        }

        if (!animate)
        {
            // Snap into place with the transitions switched off, then restore them.
            Transitions? held = Pill.Transitions;
            // Transitions fire on property changes, so they are detached while the four values are
            // set; reattaching afterwards starts no animation because nothing changes after that.
            Pill.Transitions = null;
            Pill.Width = target.Width;
            Pill.Height = target.Height;
            Canvas.SetLeft(Pill, target.X);
            Canvas.SetTop(Pill, target.Y);
            Pill.Transitions = held;
            return;
        }

        Pill.Width = target.Width;
        Pill.Height = target.Height;
        Canvas.SetLeft(Pill, target.X);
        Canvas.SetTop(Pill, target.Y);
    }
}
