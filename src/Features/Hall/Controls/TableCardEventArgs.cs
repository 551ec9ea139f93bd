/*
 * Routed event arguments carrying the table view model a table-card event concerns.
 */
using Avalonia.Interactivity;

namespace EldeVex.Features.Hall.Controls;

public sealed class TableCardEventArgs(RoutedEvent routedEvent, TableViewModel table) : RoutedEventArgs(routedEvent)
{
    public TableViewModel Table { get; } = table;
}
