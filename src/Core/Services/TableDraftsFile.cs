/*
 * Plain mutable data classes with no behaviour: the file object holds table draft snapshots and a
 * list of table strings, each snapshot holds order lines, and each line may hold modifiers.
 */
namespace EldeVex.Core.Services;

public sealed class TableDraftsFile
{
    public List<TableDraftSnapshot> Drafts { get; set; } = new();
    public List<string> FreedTables { get; set; } = new();
}

public sealed class TableDraftSnapshot
{
    public string TableKey { get; set; }
    public string? LocalId { get; set; }
    public string? ServerOrderId { get; set; }
    public List<OrderLineSnapshot> Lines { get; set; } = new();
    public string? Comment { get; set; }
    public string? ClientPhone { get; set; }
    public string? DeliveryAddress { get; set; }
    /// <summary>
    /// Defaults to local time with its offset when the object is built; a serializer that sets this
    /// property replaces that value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public bool IsDirty { get; set; }
    public bool IsQueued { get; set; }
    public string? SyncError { get; set; }
    public bool Unread { get; set; }
    public bool Leftover { get; set; }
    public bool Prepaid { get; set; }
    public bool Requeue { get; set; }
    public List<string>? CommittedChangeIds { get; set; }
}

public sealed class OrderLineSnapshot
{
    public string? DishId { get; set; }
    public string Name { get; set; }
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public string? SectionName { get; set; }
    /// <summary>
    /// Left null by default, unlike Lines, so readers must handle both null and an empty list.
    /// </summary>
    public List<ModifierSnapshot>? Modifiers { get; set; }
    public List<string>? ServerItemIds { get; set; }
    public string? Comment { get; set; }
}

public sealed class ModifierSnapshot
{
    public string? Id { get; set; }
    public string Name { get; set; }
    public decimal Price { get; set; }
}
