/*
 * Setting Enabled to true on a TextBox subscribes a KeyDown handler, and setting it to false
 * removes that handler. Enter in a box with AcceptsReturn false is consumed, and focus moves to
 * the next visible, enabled, focusable TextBox in visual-tree order under the nearest UserControl.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace EldeVex.DesignSystem;

/// <summary>
/// Attached-свойство <c>EnterMovesFocus.Enabled</c> для полей ввода: по Enter фокус перейдёт
/// в следующее поле того же UserControl. Следующее — порядка в дереве визуалов.
/// <para>
/// Однострочным полям явно выставлять <c>AcceptsReturn=False</c> — иначе Enter вставит перенос.
/// </para>
/// </summary>
public static class EnterMovesFocus
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Enabled", typeof(EnterMovesFocus), defaultValue: false);

    static EnterMovesFocus()
    {
        // The subscription follows the property value on each TextBox.
        EnabledProperty.Changed.AddClassHandler<TextBox, bool>(OnEnabledChanged);
    }

    public static void SetEnabled(TextBox box, bool value) => box.SetValue(EnabledProperty, value);

    public static bool GetEnabled(TextBox box) => box.GetValue(EnabledProperty);

    private static void OnEnabledChanged(TextBox box, AvaloniaPropertyChangedEventArgs<bool> e)
    {
        if (e.NewValue.GetValueOrDefault())
        {
            // Direct and Bubble make the handler see KeyDown raised on the box itself or bubbling
            // up from elements inside it.
            box.AddHandler(InputElement.KeyDownEvent, OnKeyDown,
                Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        }
        else
        {
            box.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        }
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // A box with AcceptsReturn true is left alone, so Enter still inserts a line break there.
        if (e.Key != Key.Enter || sender is not TextBox { AcceptsReturn: false } current)
        {
            return;
        }

        // Enter is consumed even when no next field exists, so the last field swallows it.
        e.Handled = true;
        TextBox? next = NextField(current);

        if (next is null)
        {
            return;
        }

        // Focus arrives as Tab navigation, and BringIntoView scrolls the field into view inside a
        // scrolling parent.
        next.Focus(NavigationMethod.Tab);
        next.BringIntoView();
    }

    private static TextBox? NextField(TextBox current)
    {
        if (current.FindAncestorOfType<UserControl>() is not { } form)
        {
            return null;
        }

        // The filter also applies to the current box. If the current box is hidden or disabled,
        // IndexOf returns −1 and nothing gains focus.
        var fields = form.GetVisualDescendants().OfType<TextBox>()
            .Where(static box => box.IsEffectivelyVisible && box.IsEffectivelyEnabled && box.Focusable)
            .ToList();
        int index = fields.IndexOf(current);
        // There is no wrap-around, so the last field returns null.
        return index >= 0 && index + 1 < fields.Count ? fields[index + 1] : null;
    }
}
