/*
 * Defines an immutable record of three strings, compared by value rather than reference.
 */
namespace EldeVex.Features.Orders;

/// <summary>
/// The strings are not null-checked.
/// </summary>
public sealed record OrderMetaRow (string IconKey, string Title, string Value);
