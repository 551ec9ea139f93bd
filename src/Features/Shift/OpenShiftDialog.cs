using System;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace EldeVex.Features.Shift;

/// <summary>
/// Opening-balance prompt shown right after login (and whenever Start Shift is triggered
/// without an open shift). Returns the entered opening balance, or null if the cashier
/// cancels — the caller decides what a cancel means (e.g. stays signed-in, no shift).
/// </summary>
public partial class OpenShiftDialog : Window
{
    /// <summary>
    /// Stays null unless a valid amount was accepted, so any other close reports a cancel.
    /// </summary>
    private decimal? _result;

    public OpenShiftDialog()
    {
        InitializeComponent();
        Amount.Focus();
    }

    /// <summary>Shows the dialog over <paramref name="owner"/>, returning the amount or null.</summary>
    public static async Task<decimal?> PromptAsync(Window? owner)
    {
        var dialog = new OpenShiftDialog();
        // Modal display needs a visible owner; otherwise the window opens modeless and this
        // waits for it to close.
        if (owner is { IsVisible: true })
            await dialog.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource<bool>();
            dialog.Closed += (_, _) => closed.TrySetResult(true);
            dialog.Show();
            await closed.Task;
        }
        return dialog._result;
    }

    private void OnOpenShift(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Commas become decimal points before invariant parsing, so "1,5" reads as 1.5; missing
        // text counts as zero.
        var text = (Amount.Text ?? "0").Trim().Replace(",", ".");
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            && parsed >= 0)
        {
            _result = parsed;
        }
        else
        {
            Error.Text = "Enter a valid zero-or-more amount (e.g. 0 or 1000).";
            Error.IsVisible = true;
            return;
        }
        Close();
    }
}
