/*
 * Declares an immutable record pairing a title string with a value string.
 */
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EldeVex.Features.Store;

/// <summary>
/// Rows compare equal when both strings match.
/// </summary>
public sealed record PurchaseMetaRow(string Title, string Value);
