/*
 * Builds in code a settings row for one failed operation: its title and kind on one wrapping line,
 * then the error and the time, with a remove button on the right. The row's look comes from
 * dynamic resources and style classes, so it follows theme changes without being rebuilt. Build
 * ignores the service provider it receives and returns a new Grid on each call.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace EldeVex.Features.Settings;

public partial class SettingsView : UserControl
{
    private partial class FailedOperationRow
    {
        /// <summary>
        /// Builds the row for one queued entry, which is the row's data context, so Title, Kind,
        /// Error and When bind against it. The remove button looks up the enclosing
        /// ItemsControl to reach its view model's RemoveFromQueueCommand, and its empty Binding
        /// passes the entry itself as the command parameter.
        /// </summary>
        public static object Build(global::System.IServiceProvider serviceProvider)
        {
            // The star column takes all width the button leaves, and the auto column keeps the
            // button at its natural size. A long error therefore wraps instead of pushing the
            // button out. The button's margin of 12 on the left and -12 on the right keeps a
            // 12-pixel gap from the text and shifts the button 12 pixels past the grid's right
            // edge. MinHeight follows the "RowHeight" resource, and the 6-pixel top and bottom
            // margins space neighbouring rows.
            Grid row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                },
                [!Layoutable.MinHeightProperty] = new DynamicResourceExtension("RowHeight"),
                Margin = new global::Avalonia.Thickness(0, 6, 0, 6),
                Children =
                {
                    new StackPanel
                    {
                        // The vertical centring matters when the three stacked lines are shorter
                        // than RowHeight: the text then sits in the middle of the row.
                        [Grid.ColumnProperty] = 0,
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // Title and Kind are Runs inside one TextBlock, so they flow and
                                // wrap as a single line of text. The " · " separator and Kind use
                                // the softer ink so Title stands out.
                                TextWrapping = TextWrapping.Wrap,
                                Inlines =
                                {
                                    new Run
                                    {
                                        // The "!" before the property makes the indexer install a
                                        // binding, or a dynamic resource on the next line, instead
                                        // of storing a fixed value.
                                        [!Run.TextProperty] = new Binding("Title"),
                                        [!TextElement.ForegroundProperty] = new DynamicResourceExtension("Ink")
                                    },
                                    new Run
                                    {
                                        Text = " · ",
                                        [!TextElement.ForegroundProperty] = new DynamicResourceExtension("InkSoft")
                                    },
                                    new Run
                                    {
                                        [!Run.TextProperty] = new Binding("Kind"),
                                        [!TextElement.ForegroundProperty] = new DynamicResourceExtension("InkSoft")
                                    }
                                }
                            },
                            new TextBlock
                            {
                                Classes = { "footnote", "danger" },
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding("Error")
                            },
                            new TextBlock
                            {
                                Classes = { "footnote", "tnum", "inkSoft" },
                                [!TextBlock.TextProperty] = new Binding("When")
                            }
                        }
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Classes = { "ghost", "danger" },
                        Margin = new global::Avalonia.Thickness(12, 0, -12, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Content = "Убрать",
                        [ToolTip.TipProperty] = "Убрать из очереди",
                        [!Button.CommandProperty] = new Binding("DataContext.RemoveFromQueueCommand")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                            {
                                AncestorType = typeof(ItemsControl)
                            }
                        },
                        [!Button.CommandParameterProperty] = new Binding()
                    }
                }
            };
            // Nothing here sets a DataContext, so every binding stays empty until the row inherits
            // one or is given one.
            return row;
        }
    }
}
