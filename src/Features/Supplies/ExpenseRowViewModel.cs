/*
 * Turns a recorded cash expense into list-row display text: a title, a caption that joins the
 * category with the local creation time, and the amount shown as a negative signed sum.
 */
using System.Globalization;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Features.Supplies;

/// <summary>A recorded cash expense; the amount is shown as outgoing.</summary>
public sealed class ExpenseRowViewModel
{
    public ExpenseRowViewModel(KassaExpenseDto item)
    {
        Title = TitleOf(item);

        // A comment overrides the title, so a doubled category name is noise.
        var category = item.Category?.Name;
        var caption = category is not null && category != TitleOf(item) ? category : null;
        Caption = string.Join(" · ",
            new[] { caption, item.CreatedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) }
                .Where(part => !string.IsNullOrWhiteSpace(part)));

        Kopecks = item.Amount;
    }

    public string Title { get; }

    public string Caption { get; }

    /// <summary>
    /// The stored kopecks are negated and divided by 100, so an amount of 150000 is formatted as
    /// -1500.
    /// </summary>
    public string AmountFormatted => RuFormat.SignedMoney(-Kopecks / 100m);

    public long Kopecks { get; }

    private static string TitleOf(KassaExpenseDto item)
    {
        var comment = item.Comment?.Trim();
        // Falls back from the trimmed comment, to a non-empty category name, to the fixed default
        // text.
        return !string.IsNullOrEmpty(comment) ? comment : item.Category?.Name is { Length: > 0 } name ? name : "Расход";
    }
}
