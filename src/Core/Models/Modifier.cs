namespace EldeVex.Core.Models;

/// <summary>
/// Modifier carrying its effective price.
/// </summary>
public sealed record Modifier(string Id, string Name, decimal Price);
