namespace EldeVex.Features.Supplies;

/// <summary>One choice of the expense category list.</summary>
public sealed class ExpenseCategoryOption
{
    /// <summary>
    /// Immutable: the title is set once here and never changes.
    /// </summary>
    public ExpenseCategoryOption(string title)
    {
        Title = title;
    }

    public string Title { get; }
}
