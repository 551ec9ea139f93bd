// Экран параметров ОДНОГО принтера: подключение, когда печатать, лента, кириллица, разделы меню.
namespace EldeVex.Features.Settings.Printing;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using EldeVex.DesignSystem;
using Features.Store.Kit;

public partial class PrinterEditorView : UserControl
{
    /// <summary>
    /// Builds the whole visual tree in code rather than from markup. The root grid has rows
    /// "Auto,Auto,*", so the header and the hairline keep their natural height and only the scroll
    /// viewer takes the remaining height; the header therefore stays fixed while the form scrolls.
    /// In the header, the equal star columns on both sides of the "Auto" column keep the title
    /// centred no matter how wide the "Готово" button is. All binding paths are resolved against
    /// the DataContext. The name scope makes "DoneButton" findable by name, and Complete closes the
    /// scope once registration is done.
    /// </summary>
    private void InitializeComponent()
    {
        // Шапка листа: заголовок по центру, «Готово» справа.
        var title = new TextBlock();
        title.Classes.Add("sheetTitle");
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var doneButton = new Button
        {
            Name = "DoneButton",
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = "Готово",
        };
        doneButton.Classes.Add("ghost");
        Grid.SetColumn(doneButton, 2);
        doneButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        header.Classes.Add("sheetHeader");
        Grid.SetRow(header, 0);
        header.Children.Add(title);
        header.Children.Add(doneButton);

        var hairline = new Hairline();
        Grid.SetRow(hairline, 1);

        // Two columns side by side from 1000 px of width, one under the other below that.
        var columns = new AdaptiveGrid
        {
            Margin = new Thickness(24, 16, 24, 32),
            MaxColumns = 2,
            ColumnSpacing = 32,
            MinItemWidth = 484,
        };
        columns.Children.Add(CreateLeftColumn());
        columns.Children.Add(CreateRightColumn());

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = columns,
        };
        Grid.SetRow(scroll, 2);

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        root.Children.Add(header);
        root.Children.Add(hairline);
        root.Children.Add(scroll);
        Content = root;

        var nameScope = new NameScope();
        nameScope.Register("DoneButton", doneButton);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Children are stacked top to bottom in the order they are added: connection, schedule, paper,
    /// then the Cyrillic block. The AdaptiveGrid receives this column first, so it is the left one
    /// when there are two columns and the upper one when there is one.
    /// </summary>
    private Control CreateLeftColumn()
    {
        var column = CreateColumn();
        column.Children.Add(CreateConnectionBlock());
        column.Children.Add(CreateScheduleBlock());
        column.Children.Add(CreatePaperBlock());
        column.Children.Add(CreateCharsetBlock());
        return column;
    }

    /// <summary>
    /// Holds the menu sections, the collapsible advanced settings and the test/delete buttons,
    /// stacked in that order. It is the second child of the AdaptiveGrid.
    /// </summary>
    private Control CreateRightColumn()
    {
        var column = CreateColumn();
        column.Children.Add(CreateSectionsBlock());
        column.Children.Add(CreateAdvancedPanel());
        column.Children.Add(CreateActionsPanel());
        return column;
    }

    /// <summary>
    /// Both columns share this setup. Left alignment together with MaxWidth keeps a column from
    /// stretching past the readable width when its grid cell is wider. The spacing and width values
    /// are read once from application resources when the column is built.
    /// </summary>
    private static StackPanel CreateColumn()
    {
        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        column.SetValue(StackPanel.SpacingProperty, Resource("SpacingBlock"));
        column.SetValue(Layoutable.MaxWidthProperty, Resource("ReadableWidth"));
        return column;
    }

    /// <summary>
    /// Each value here goes through bindings to the view model: Name, Host and Port are two-way,
    /// and the address label, placeholder and hint are taken from view-model properties.
    /// </summary>
    private static Control CreateConnectionBlock()
    {
        var nameBox = CreateTextBox();
        nameBox.PlaceholderText = "Кухня / Бар / Касса";
        nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
        var nameField = CreateWideField("Название", nameBox);

        // The three segments share one group name and one command. Each segment sends its own
        // parameter string, so clicking "USB" executes SelectTransportCommand with "USB".
        var transportTrack = CreateSegmentTrack(
            CreateSegment("printerTransport", "Wi-Fi / LAN", "IsLan", "SelectTransportCommand", "LAN"),
            CreateSegment("printerTransport", "USB", "IsUsb", "SelectTransportCommand", "USB"),
            CreateSegment("printerTransport", "COM", "IsSerial", "SelectTransportCommand", "COM"));
        // Stretches the track to the full width that CreateWideField gives the field, so the three
        // equal segments fill it.
        transportTrack.HorizontalAlignment = HorizontalAlignment.Stretch;
        var transportField = CreateWideField("Тип подключения", transportTrack);

        var addressBox = CreateTextBox();
        // Tabular figures give every digit the same width, so addresses and ports line up.
        addressBox.FontFeatures = CreateTabularFigures();
        // The label and placeholder are bound instead of fixed, so they can change with the
        // selected transport.
        addressBox.Bind(TextBox.PlaceholderTextProperty, new Binding("AddressPlaceholder"));
        addressBox.Bind(TextBox.TextProperty, new Binding("Host") { Mode = BindingMode.TwoWay });
        var addressField = new FormField { Width = 280, Content = addressBox };
        addressField.Bind(FormField.LabelProperty, new Binding("AddressTitle"));

        var portBox = CreateTextBox();
        portBox.FontFeatures = CreateTabularFigures();
        portBox.PlaceholderText = "9100";
        portBox.Bind(TextBox.TextProperty, new Binding("Port") { Mode = BindingMode.TwoWay });
        var portField = new FormField { Label = "Порт", Width = 120, Content = portBox };
        // The port field only shows while IsLan is true. For USB and COM, the address field stands
        // alone in the row.
        portField.Bind(Visual.IsVisibleProperty, new Binding("IsLan"));

        var addressRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        addressRow.Children.Add(addressField);
        addressRow.Children.Add(portField);

        var hint = CreateFootnote();
        hint.Bind(TextBlock.TextProperty, new Binding("TransportHint"));

        return CreateBlock("Подключение", CreateStack("SpacingL", nameField, transportField, addressRow, hint));
    }

    private static Control CreateScheduleBlock()
    {
        // Kitchen format is always shown. The visibility of the other three toggles depends on
        // view-model flags.
        var kitchen = CreateToggle(
            "Кухонный лист",
            "Крупно и без цен: стол, время, позиции и комментарии.",
            "KitchenFormat");

        var manualReceipt = CreateToggle(
            "Ручная печать чека",
            "Сам не печатает — только по кнопке «Пречек» в открытом столе.",
            "ManualPrint");
        // The manual-print toggle is hidden whenever CanManualPrint is false, independently of the
        // automatic triggers.
        manualReceipt.Bind(Visual.IsVisibleProperty, new Binding("CanManualPrint"));

        var onAdd = CreateToggle(
            "При добавлении на стол",
            "Уходят только новые позиции — повар не приготовит дважды.",
            "PrintOnAdd");
        // Shares ShowAutoTriggers with the payment toggle below, so both automatic triggers show and
        // hide together.
        onAdd.Bind(Visual.IsVisibleProperty, new Binding("ShowAutoTriggers"));

        var onPayment = CreateToggle(
            "При оплате",
            "И при отмене заказа — вместо чека уйдёт «ЗАКАЗ ОТМЕНЁН».",
            "PrintOnPayment");
        onPayment.Bind(Visual.IsVisibleProperty, new Binding("ShowAutoTriggers"));

        var ledger = new LedgerPanel();
        ledger.Children.Add(kitchen);
        ledger.Children.Add(manualReceipt);
        ledger.Children.Add(onAdd);
        ledger.Children.Add(onPayment);

        var hint = CreateFootnote();
        hint.Bind(TextBlock.TextProperty, new Binding("TriggerHint"));

        // The ledger and the trigger hint use the small spacing, while the connection block uses
        // SpacingL.
        return CreateBlock("Когда печатать", CreateStack("SpacingS", ledger, hint));
    }

    private static Control CreatePaperBlock()
    {
        // The parameters "32" and "48" go to SelectPaperCommand, and only the "58 мм" and "80 мм"
        // labels are shown to the user.
        var paperTrack = CreateSegmentTrack(
            CreateSegment("printerPaper", "58 мм", "IsNarrow", "SelectPaperCommand", "32"),
            CreateSegment("printerPaper", "80 мм", "IsWide", "SelectPaperCommand", "48"));
        // Gives the paper track a fixed width taken from FieldMaxWidth, so its two segments are
        // half of that width each, rather than stretching to the column.
        paperTrack.SetValue(Layoutable.WidthProperty, Resource("FieldMaxWidth"));
        paperTrack.HorizontalAlignment = HorizontalAlignment.Left;

        var hint = CreateFootnote();
        hint.Text = "Ошиблись с шириной — строки переносятся не там, где надо, а итог уезжает за край.";

        return CreateBlock("Лента", CreateStack("SpacingS", paperTrack, hint));
    }

    /// <summary>
    /// Not static, unlike most of the other builders, because it reads CodePageChipsPanel and
    /// CodePageChipTemplate from the instance.
    /// </summary>
    private Control CreateCharsetBlock()
    {
        var charsetTrack = CreateSegmentTrack(
            CreateSegment("printerCharset", "PC866", "IsCp866", "SelectCharsetCommand", "866"),
            CreateSegment("printerCharset", "Windows-1251", "IsWin1251", "SelectCharsetCommand", "1251"));
        charsetTrack.HorizontalAlignment = HorizontalAlignment.Stretch;
        var charsetField = CreateWideField("Набор символов", charsetTrack);

        // The code-page number can either be typed here or picked from the chips below. Both paths
        // go through the view model: the text is bound two-way to CodePageText.
        var codePageBox = CreateTextBox();
        codePageBox.Width = 160;
        codePageBox.HorizontalAlignment = HorizontalAlignment.Left;
        codePageBox.FontFeatures = CreateTabularFigures();
        codePageBox.PlaceholderText = "17";
        codePageBox.Bind(TextBox.TextProperty, new Binding("CodePageText") { Mode = BindingMode.TwoWay });

        // CodePageChipViewModel chips: Title, IsSelected, SelectPageCommand.
        var codePageChips = new ItemsControl
        {
            ItemsPanel = CodePageChipsPanel,
            ItemTemplate = CodePageChipTemplate,
        };
        // The chips are generated from the PageChips collection, so adding or removing chips is
        // done in the view model, not here.
        codePageChips.Bind(ItemsControl.ItemsSourceProperty, new Binding("PageChips"));

        var codePageField = new FormField
        {
            Label = "Кодовая страница",
            Content = CreateStack("SpacingS", codePageBox, codePageChips),
        };
        // The helper line under the field is bound to EncodingLabel and follows the view model.
        codePageField.Bind(FormField.HelperProperty, new Binding("EncodingLabel"));

        // Three test prints are offered: a targeted probe, the printer's self-test, and a full
        // pass over numbers 0 to 63. Each only invokes its command.
        var probeButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = "Подобрать номер печатью",
        };
        probeButton.Classes.Add("neutral");
        probeButton.Bind(Button.CommandProperty, new Binding("ProbeCodePagesCommand"));

        var selfTestButton = new Button { Content = "Сервисный чек принтера" };
        selfTestButton.Classes.Add("ghost");
        selfTestButton.Bind(Button.CommandProperty, new Binding("SelfTestCommand"));

        var fullProbeButton = new Button { Content = "Полный перебор 0…63" };
        fullProbeButton.Classes.Add("ghost");
        fullProbeButton.Bind(Button.CommandProperty, new Binding("ProbeAllCodePagesCommand"));

        // The negative left margin moves the row of ghost buttons 12 px to the left of the probe
        // button's edge.
        var extraButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(-12, 0, 0, 0),
        };
        extraButtons.Children.Add(selfTestButton);
        extraButtons.Children.Add(fullProbeButton);

        var probePanel = new StackPanel { Spacing = 4 };
        probePanel.Children.Add(probeButton);
        probePanel.Children.Add(extraButtons);

        var hint = CreateFootnote();
        hint.Text = "Иероглифы вместо русских букв — почти всегда неверный номер страницы, а не «плохой» принтер. Не знаете номер: напечатайте подбор — принтер выдаст «АБВГДЕ» каждым номером, останется вбить тот, что читается. Сервисный чек можно получить и без кассы: выключите принтер и включите с зажатой кнопкой Feed. Если в строке «Chinese character mode» стоит не NO — принтер печатает иероглифы независимо от настроек кассы.";

        var block = CreateBlock("Кириллица", CreateStack("SpacingL", charsetField, codePageField, probePanel, hint));
        // The whole Cyrillic block, test prints included, depends on IsTextMode.
        block.Bind(Visual.IsVisibleProperty, new Binding("IsTextMode"));
        return block;
    }

    /// <summary>
    /// Not static because it uses SectionChipsPanel and SectionChipTemplate from the instance.
    /// </summary>
    private Control CreateSectionsBlock()
    {
        // SectionChipViewModel chips: Name, IsSelected, IsLocalOnly, ToggleSectionCommand.
        var sectionChips = new ItemsControl
        {
            ItemsPanel = SectionChipsPanel,
            ItemTemplate = SectionChipTemplate,
        };
        sectionChips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
        // HasSections drives two complementary elements. The chips show when it is true, and the
        // empty hint shows through BoolConverters.Not when it is false, so at any time exactly one
        // of the two is visible.
        sectionChips.Bind(Visual.IsVisibleProperty, new Binding("HasSections"));

        var emptyHint = CreateFootnote();
        emptyHint.Bind(Visual.IsVisibleProperty, new Binding("HasSections") { Converter = BoolConverters.Not });
        emptyHint.Text = "Разделы меню ещё не загружены. Создайте свой ниже или откройте меню — список подтянется.";

        var note = new CalloutNote();
        note.Bind(CalloutNote.TextProperty, new Binding("LocalOnlyText"));

        var noteButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-12, 0, 0, 0),
        };
        noteButton.Classes.Add("ghost");
        noteButton.Bind(ContentControl.ContentProperty, new Binding("CreateLocalOnlyTitle"));
        noteButton.Bind(Button.CommandProperty, new Binding("CreateLocalOnlyCommand"));

        var notePanel = new StackPanel { Spacing = 4 };
        // The callout and its action button appear and disappear together under HasLocalOnly.
        // Their texts come from LocalOnlyText and CreateLocalOnlyTitle.
        notePanel.Bind(Visual.IsVisibleProperty, new Binding("HasLocalOnly"));
        notePanel.Children.Add(note);
        notePanel.Children.Add(noteButton);

        var newSectionBox = CreateTextBox();
        newSectionBox.SetValue(Layoutable.WidthProperty, Resource("FieldMaxWidth"));
        newSectionBox.PlaceholderText = "Например: Кальянная";
        // The typed name is bound two-way to CustomSection. AddCustomSectionCommand then acts on
        // it, and any problem comes back through SectionError on the field.
        newSectionBox.Bind(TextBox.TextProperty, new Binding("CustomSection") { Mode = BindingMode.TwoWay });

        var addSectionButton = new Button();
        addSectionButton.Classes.Add("neutral");
        addSectionButton.Classes.Add("large");
        addSectionButton.Bind(ContentControl.ContentProperty, new Binding("CreateSectionTitle"));
        addSectionButton.Bind(Button.CommandProperty, new Binding("AddCustomSectionCommand"));

        var newSectionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        newSectionRow.Children.Add(newSectionBox);
        newSectionRow.Children.Add(addSectionButton);

        var newSectionField = new FormField { Label = "Новый раздел", Content = newSectionRow };
        newSectionField.Bind(FormField.ErrorProperty, new Binding("SectionError"));

        var sectionsHint = CreateFootnote();
        sectionsHint.Bind(TextBlock.TextProperty, new Binding("SectionsHint"));

        var adminHint = CreateFootnote();
        adminHint.Text = "Раздел создаётся в справочнике заведения и сразу виден в админке (Меню → Разделы) — там в него назначают блюда.";

        return CreateBlock(
            "Разделы меню",
            CreateStack("SpacingL", sectionChips, emptyHint, notePanel, newSectionField, sectionsHint, adminHint));
    }

    /// <summary>
    /// A disclosure section. The header button only runs ToggleAdvancedCommand. Whether the ledger
    /// shows, and whether the chevron has the "open" class, both follow IsAdvancedExpanded, so the
    /// view model alone holds the expanded state.
    /// </summary>
    private static Control CreateAdvancedPanel()
    {
        var caption = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Дополнительно",
        };
        caption.Classes.Add("blockTitle");
        caption.Classes.Add("ink");
        Grid.SetColumn(caption, 0);

        var chevron = new Icon
        {
            Size = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        chevron.Classes.Add("disclosure");
        Grid.SetColumn(chevron, 1);
        // Adds the "open" class to the chevron while IsAdvancedExpanded is true and removes it
        // otherwise.
        chevron.BindClass("open", new Binding("IsAdvancedExpanded"), null!);
        // The chevron's geometry is read once from resources.
        chevron.SetValue(Icon.DataProperty, Resource("IconChevronDown"));
        // The foreground, by contrast, is bound to a resource observable, so it follows later
        // changes of the InkSoft resource.
        chevron.Bind(Icon.ForegroundProperty, chevron.GetResourceObservable("InkSoft"));

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headerGrid.SetValue(Layoutable.MinHeightProperty, Resource("RowHeight"));
        headerGrid.Children.Add(caption);
        headerGrid.Children.Add(chevron);

        var headerButton = new Button { Content = headerGrid };
        headerButton.Classes.Add("disclosureHeader");
        headerButton.Bind(Button.CommandProperty, new Binding("ToggleAdvancedCommand"));

        var ledger = new LedgerPanel();
        // The ledger is hidden while the section is collapsed, but its four toggles stay bound to
        // the view model the whole time.
        ledger.Bind(Visual.IsVisibleProperty, new Binding("IsAdvancedExpanded"));
        ledger.Children.Add(CreateToggle(
            "Крупный шрифт",
            "Двойная высота позиций и итога.",
            "LargeFont"));
        ledger.Children.Add(CreateToggle(
            "Открывать денежный ящик",
            "Импульс на ящик после чека оплаты.",
            "OpenCashDrawer"));
        ledger.Children.Add(CreateToggle(
            "Печать картинкой",
            "Аварийный режим: медленнее, мылит шрифт и тратит бумагу. Нужен принтерам, у которых русских букв нет в ПЗУ вообще — когда ни один номер страницы на ленте не читается.",
            "PrintAsImage"));
        ledger.Children.Add(CreateToggle(
            "Активен",
            "Выключите, чтобы временно не печатать на этот принтер.",
            "IsActive"));

        return CreateStack("SpacingS", headerButton, ledger);
    }

    /// <summary>
    /// Deleting takes two steps. RequestDeleteCommand is expected to make IsDeleteConfirmVisible
    /// true. The confirm row then offers ConfirmDeleteCommand or DismissDeleteCommand, and the
    /// delete button itself does not remove anything directly.
    /// </summary>
    private static Control CreateActionsPanel()
    {
        var testButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = "Напечатать тест",
        };
        testButton.Classes.Add("neutral");
        testButton.Classes.Add("large");
        testButton.Bind(Button.CommandProperty, new Binding("TestCommand"));

        var deleteButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = "Удалить принтер",
        };
        deleteButton.Classes.Add("tinted");
        deleteButton.Classes.Add("danger");
        deleteButton.Classes.Add("large");
        deleteButton.Bind(Button.CommandProperty, new Binding("RequestDeleteCommand"));

        var confirmText = CreateFootnote();
        confirmText.Text = "Удалить принтер? Печать на него прекратится.";
        var confirmButton = new Button { Content = "Удалить" };
        confirmButton.Classes.Add("danger");
        confirmButton.Bind(Button.CommandProperty, new Binding("ConfirmDeleteCommand"));
        var dismissButton = new Button { Content = "Отмена" };
        dismissButton.Classes.Add("ghost");
        dismissButton.Bind(Button.CommandProperty, new Binding("DismissDeleteCommand"));
        var confirmRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { confirmButton, dismissButton } };
        var confirm = CreateStack("SpacingS", confirmText, confirmRow);
        // The whole confirmation stack, text and both buttons, depends on one flag.
        confirm.Bind(Visual.IsVisibleProperty, new Binding("IsDeleteConfirmVisible"));

        var panel = CreateStack("SpacingS", testButton, deleteButton, confirm);
        // The buttons stretch inside this panel, so ButtonMaxWidth sets their shared width.
        panel.SetValue(Layoutable.WidthProperty, Resource("ButtonMaxWidth"));
        panel.HorizontalAlignment = HorizontalAlignment.Left;
        return panel;
    }

    private static Block CreateBlock(string title, Control content) =>
        new Block { Title = title, Content = content };

    /// <summary>
    /// Children are added in argument order, which sets their top-to-bottom order. The spacing is
    /// looked up by resource key, for example "SpacingS" or "SpacingL", when the stack is built.
    /// </summary>
    private static StackPanel CreateStack(string spacingKey, params Control[] children)
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.SpacingProperty, Resource(spacingKey));
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// All "wide" fields get the same FieldMaxWidth width and left alignment, so the name,
    /// transport and charset fields line up in a column.
    /// </summary>
    private static FormField CreateWideField(string label, Control content)
    {
        var field = new FormField
        {
            Label = label,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = content,
        };
        field.SetValue(Layoutable.WidthProperty, Resource("FieldMaxWidth"));
        return field;
    }

    /// <summary>
    /// Every text input gets the "field" style class; width and font are set by the callers.
    /// </summary>
    private static TextBox CreateTextBox()
    {
        var box = new TextBox();
        box.Classes.Add("field");
        return box;
    }

    /// <summary>
    /// Builds a new collection with the OpenType "tnum" feature for each caller, so no collection
    /// instance is shared between text boxes.
    /// </summary>
    private static FontFeatureCollection CreateTabularFigures() =>
        new FontFeatureCollection { FontFeature.Parse("+tnum") };

    private static TextBlock CreateFootnote()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("footnote");
        text.Classes.Add("inkSoft");
        return text;
    }

    /// <summary>
    /// IsChecked is bound one way, so a click does not write the radio state back. The command with
    /// its parameter reaches the view model, and the checked segment then follows the view model's
    /// flag. RadioButton derives from Button, so Button.CommandProperty applies to it.
    /// </summary>
    private static RadioButton CreateSegment(string group, string content, string isCheckedPath, string commandPath, string parameter)
    {
        var segment = new RadioButton
        {
            GroupName = group,
            Content = content,
        };
        segment.Classes.Add("segment");
        segment.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath) { Mode = BindingMode.OneWay });
        segment.Bind(Button.CommandProperty, new Binding(commandPath));
        segment.CommandParameter = parameter;
        return segment;
    }

    private static Border CreateSegmentTrack(params RadioButton[] segments)
    {
        // A single-row UniformGrid gives every segment a cell of equal width. With three transport
        // segments, each takes a third of the track.
        var grid = new UniformGrid { Rows = 1 };
        foreach (var segment in segments)
            grid.Children.Add(segment);

        var track = new Border { Child = grid };
        track.Classes.Add("segmentTrack");
        return track;
    }

    /// <summary>
    /// The toggle's state is bound two-way to the view model property named by isCheckedPath. Title
    /// and caption are fixed text.
    /// </summary>
    private static ToggleRow CreateToggle(string title, string caption, string isCheckedPath)
    {
        var row = new ToggleRow { Title = title, Caption = caption };
        row.Bind(ToggleRow.IsCheckedProperty, new Binding(isCheckedPath) { Mode = BindingMode.TwoWay });
        return row;
    }

    /// <summary>
    /// Looks up resources through Application.Current, so it needs a running application whose
    /// resources are already loaded. The value is read once, and later changes to the resource do
    /// not reach controls set with it.
    /// </summary>
    private static object Resource(string key) =>
        Application.Current!.FindResource(key)!;
}
