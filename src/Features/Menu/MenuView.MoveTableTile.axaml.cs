/*
 * Builds one tile for the move-table picker: a stretched Button whose content is a Border holding
 * a centred number. The selected class, accessible name and number text bind to properties of the
 * table item that becomes the tile's DataContext, while the command comes from the MovePickCard
 * element's DataContext.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace EldeVex.Features.Menu;

public partial class MenuView : UserControl
{
    private Control BuildMoveTableTile(object? table, INameScope scope)
    {
        var tile = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        tile.Classes.Add("press");
        tile.Classes.Add("tableTile");
        tile.BindClass("selected", new Binding("IsSelected"), null!);
        tile.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        // The tile's DataContext is the table item, so the command is reached through the named
        // MovePickCard element in the given scope (Avalonia 12 bindings take no name scope).
        tile.Bind(Button.CommandProperty, new Binding("DataContext.SelectTableCommand")
        {
            Source = scope.Find("MovePickCard")
        });
        // An empty Binding passes the tile's whole DataContext, the table item itself, as the
        // command parameter.
        tile.Bind(Button.CommandParameterProperty, new Binding());

        var border = new Border();
        border.Classes.Add("tableTile");
        tile.Content = border;

        var number = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        number.Classes.Add("tableNumber");
        // The compact size is applied only when the resource resolves to a double; otherwise
        // FontSize is left unset here.
        if (this.TryFindResource("FontSizeTableNumberCompact", out var fontSize) && fontSize is double size)
            number.FontSize = size;
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        border.Child = number;

        return tile;
    }
}
