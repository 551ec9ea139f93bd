/*
 * Builds the whole supplies screen in code: a header with title and toolbar, a two-segment switch
 * between a store half and a supplies half, and six overlay layers above them (supply detail,
 * product, order, new supply, write-off, expense). Each overlay's "shown" class is driven by a
 * view-model flag. Every element gets its state through bindings against the view's DataContext:
 * store parts go through the Shop path, supplies parts bind directly. PopulateLayout creates the
 * tree once and, last, attaches a name scope that holds the two Done buttons. The DetailDone and
 * ProductDone properties look those buttons up by name, so they can be read only after that. Small
 * static factories give repeated pieces one shared shape: refresh buttons, segments, scrims,
 * cards, sheets and content hosts.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using EldeVex.DesignSystem;
using EldeVex.Features.Store;
using EldeVex.Features.Store.Kit;

namespace EldeVex.Features.Supplies;

public partial class SuppliesView : UserControl
{
    /// <summary>The screen is built in code by <see cref="PopulateLayout"/>; it has no markup.</summary>
    private void InitializeComponent() => PopulateLayout(this);

    /// <summary>
    /// Looks the button up by name in the view's name scope. Get throws when the name is not found,
    /// so this works only after PopulateLayout has attached the scope. nameof(DetailDone) is the
    /// same string passed to CreateSheetHeader, so renaming one side breaks the lookup.
    /// </summary>
    private Button DetailDone => this.Get<Button>(nameof(DetailDone));

    private Button ProductDone => this.Get<Button>(nameof(ProductDone));

    /// <summary>
    /// Static builder that fills the given view in one pass. Its child order matters: the overlay
    /// scrims are added after the page content, so they come later in the grid's children and are
    /// drawn on top of it.
    /// </summary>
    private static void PopulateLayout(SuppliesView root)
    {
        // Names are collected here while the tree is built. The scope is attached to the view only
        // at the very end, once every Done button is registered.
        var nameScope = new NameScope();

        var layout = new Grid();
        root.Content = layout;
        // Row 0 holds the page header and row 1 the store/supplies switch. Row 2 takes the
        // remaining height and is shared by the two halves; their visibility bindings decide which
        // one fills it.
        layout.RowDefinitions = new RowDefinitions("Auto,Auto,*");
        // Bound to the resource rather than read once, so the background follows later changes to
        // the Paper resource.
        BindResource(layout, Panel.BackgroundProperty, "Paper");

        // Page header
        var header = new Grid();
        layout.Children.Add(header);
        Grid.SetRow(header, 0);
        header.Classes.Add("pageHeader");
        header.ColumnDefinitions = new ColumnDefinitions("*,Auto");

        var title = new TextBlock { Text = "Закуп", VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("h1");
        title.Classes.Add("ink");
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(toolbar, 1);
        header.Children.Add(toolbar);

        var storeTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Everything in this group, including the suppliers refresh button added below, is hidden
        // together when ShowStoreToolbar is false.
        storeTools.Bind(Visual.IsVisibleProperty, new Binding("ShowStoreToolbar"));
        toolbar.Children.Add(storeTools);

        var cartButton = new Button();
        cartButton.Classes.Add("ghost");
        // The badge's count and the button's visibility come from separate Shop properties, so the
        // count can update while the shortcut is hidden.
        cartButton.Bind(Visual.IsVisibleProperty, new Binding("Shop.IsCartShortcutVisible"));
        cartButton.Bind(Button.CommandProperty, new Binding("Shop.OpenCartCommand"));
        var cartBadge = new CountBadge();
        cartBadge.Bind(CountBadge.CountProperty, new Binding("Shop.CartItemsCount"));
        // The badge is passed as the trailing control, so it sits after the label text, not next
        // to the icon.
        cartButton.Content = CreateIconLabel("IconCart", 18, "Корзина", cartBadge);
        storeTools.Children.Add(cartButton);

        var ordersButton = new Button();
        ordersButton.Classes.Add("ghost");
        ordersButton.Bind(Button.CommandProperty, new Binding("Shop.OpenOrdersCommand"));
        ordersButton.Content = CreateIconLabel("IconClipboard", 18, "Мои заказы");
        storeTools.Children.Add(ordersButton);

        storeTools.Children.Add(CreateRefreshButton("Shop.RefreshSuppliersCommand"));

        // A second refresh button, bound to this view model's RefreshCommand. It sits outside
        // storeTools and is shown only while the supplies half is selected.
        var suppliesRefresh = CreateRefreshButton("RefreshCommand");
        suppliesRefresh.Bind(Visual.IsVisibleProperty, new Binding("IsSuppliesSelected"));
        toolbar.Children.Add(suppliesRefresh);

        // Store / supplies switch
        var segmentTrack = new Border { Width = 400, Margin = new Thickness(20, 4, 20, 4) };
        layout.Children.Add(segmentTrack);
        Grid.SetRow(segmentTrack, 1);
        segmentTrack.Classes.Add("segmentTrack");
        segmentTrack.Bind(Visual.IsVisibleProperty, new Binding("ShowHalfSwitch"));

        var segments = new UniformGrid { Rows = 1 };
        segmentTrack.Child = segments;
        // Both segments share one radio group. Each reflects its own selection flag and runs its
        // own command when clicked.
        segments.Children.Add(CreateSegment("Магазин", "IsStoreSelected", "ShowStoreCommand"));
        segments.Children.Add(CreateSegment("Поставки", "IsSuppliesSelected", "ShowSuppliesCommand"));

        // Store half
        var storeView = new StoreView();
        layout.Children.Add(storeView);
        Grid.SetRow(storeView, 2);
        // The store half takes Store as its DataContext. Its visibility flag lives on this view's
        // own view model, so it is read through the nearest UserControl ancestor rather than
        // through the Shop path.
        storeView.Bind(StyledElement.DataContextProperty, new Binding("Shop"));
        storeView.Bind(Visual.IsVisibleProperty, new Binding("DataContext.IsStoreSelected")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });

        // Supplies half
        var suppliesScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        layout.Children.Add(suppliesScroll);
        Grid.SetRow(suppliesScroll, 2);
        suppliesScroll.Bind(Visual.IsVisibleProperty, new Binding("IsSuppliesSelected"));

        // The bottom margin of 32 leaves room after the last block when the scroll viewer is at
        // its end.
        var suppliesBody = new StackPanel { Margin = new Thickness(20, 12, 20, 32) };
        suppliesScroll.Content = suppliesBody;
        BindResource(suppliesBody, StackPanel.SpacingProperty, "SpacingBlock");

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        suppliesBody.Children.Add(actions);
        BindResource(actions, StackPanel.SpacingProperty, "SpacingS");

        var newSupplyButton = new Button();
        newSupplyButton.Classes.Add("primary");
        newSupplyButton.Bind(Button.CommandProperty, new Binding("NewSupplyCommand"));
        newSupplyButton.Content = CreateIconLabel("IconPlus", 16, "Новая поставка");
        actions.Children.Add(newSupplyButton);

        var writeOffButton = new Button { Content = "Списать товар" };
        writeOffButton.Classes.Add("neutral");
        writeOffButton.Classes.Add("large");
        // Write-off and expense buttons are each hidden by their own flag. The new-supply button
        // has no visibility binding and is always present in the supplies half.
        writeOffButton.Bind(Visual.IsVisibleProperty, new Binding("CanWriteOff"));
        writeOffButton.Bind(Button.CommandProperty, new Binding("WriteOffCommand"));
        actions.Children.Add(writeOffButton);

        var expenseButton = new Button { Content = "Расход" };
        expenseButton.Classes.Add("neutral");
        expenseButton.Classes.Add("large");
        expenseButton.Bind(Visual.IsVisibleProperty, new Binding("CanAddExpense"));
        expenseButton.Bind(Button.CommandProperty, new Binding("AddExpenseCommand"));
        actions.Children.Add(expenseButton);

        // MinHeight 120 keeps space for the spinner while loading. The width comes from the
        // ReadableWidth resource and the panel is centred.
        var loadingPanel = new Panel { HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 120 };
        suppliesBody.Children.Add(loadingPanel);
        BindResource(loadingPanel, Layoutable.WidthProperty, "ReadableWidth");
        loadingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        loadingPanel.Children.Add(new DesignSystem.Spinner());

        var emptyPanel = new Panel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
        suppliesBody.Children.Add(emptyPanel);
        BindResource(emptyPanel, Layoutable.WidthProperty, "ReadableWidth");
        emptyPanel.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));

        var emptyState = new EmptyState();
        emptyPanel.Children.Add(emptyState);
        // The EmptyIcon value passes through AreaConverters.IconKey before it reaches the icon
        // property.
        emptyState.Bind(EmptyState.IconProperty, new Binding("EmptyIcon") { Converter = AreaConverters.IconKey });
        emptyState.Bind(EmptyState.TitleProperty, new Binding("EmptyTitle"));
        emptyState.Bind(EmptyState.MessageProperty, new Binding("EmptyMessage"));

        // The whole two-column area hangs on HasContent. Inside it, the posted block and the shift
        // panel each carry a further visibility flag of their own.
        var columns = new AsideColumns { AsideFirstWhenStacked = true };
        suppliesBody.Children.Add(columns);
        columns.Bind(Visual.IsVisibleProperty, new Binding("HasContent"));

        var postedBlock = new Block { Title = "Проведено" };
        columns.Children.Add(postedBlock);
        postedBlock.Bind(Block.NoteProperty, new Binding("SuppliesNote"));
        postedBlock.Bind(Visual.IsVisibleProperty, new Binding("HasList"));

        var postedList = new ItemsControl();
        postedBlock.Content = postedList;
        postedList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // The ItemsPanel template creates a new panel from CreateLedgerPanel each time it builds.
        // The posted, expense, write-off and facts lists all use this same factory.
        postedList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CreateLedgerPanel());
        // Each posted row is built by BuildSupplyRow. The row item becomes the DataContext of the
        // built control, so bindings inside it resolve against that row.
        postedList.ItemTemplate = new FuncDataTemplate<SupplyRowViewModel>((_, _) => BuildSupplyRow());

        var shiftPanel = new StackPanel();
        columns.Children.Add(shiftPanel);
        BindResource(shiftPanel, StackPanel.SpacingProperty, "SpacingBlock");
        // HasShiftActivity hides the panel as a whole. Expenses and write-offs are then shown or
        // hidden separately by HasExpenses and HasWriteOffs.
        shiftPanel.Bind(Visual.IsVisibleProperty, new Binding("HasShiftActivity"));

        var expensesBlock = new Block { Title = "Расходы за смену" };
        shiftPanel.Children.Add(expensesBlock);
        expensesBlock.Bind(Block.NoteProperty, new Binding("ExpensesNote"));
        expensesBlock.Bind(Visual.IsVisibleProperty, new Binding("HasExpenses"));

        var expensesBody = new StackPanel();
        expensesBlock.Content = expensesBody;
        BindResource(expensesBody, StackPanel.SpacingProperty, "SpacingS");

        var expensesList = new ItemsControl();
        expensesBody.Children.Add(expensesList);
        expensesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ExpenseRows"));
        expensesList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CreateLedgerPanel());
        // Expense rows and write-off rows share CreateMoneyRow and differ only in the path string
        // passed: AmountFormatted here, TotalFormatted for write-offs.
        expensesList.ItemTemplate = new FuncDataTemplate<ExpenseRowViewModel>((_, _) => CreateMoneyRow("AmountFormatted"));

        // The footnote sits after the list inside the same block and binds to a view-model text.
        // It is hidden together with the block.
        expensesBody.Children.Add(CreateFootnote("ExpensesFootnote"));

        var writeOffsBlock = new Block { Title = "Списано за смену" };
        shiftPanel.Children.Add(writeOffsBlock);
        writeOffsBlock.Bind(Block.NoteProperty, new Binding("WriteOffsNote"));
        writeOffsBlock.Bind(Visual.IsVisibleProperty, new Binding("HasWriteOffs"));

        var writeOffsBody = new StackPanel();
        writeOffsBlock.Content = writeOffsBody;
        BindResource(writeOffsBody, StackPanel.SpacingProperty, "SpacingS");

        var writeOffsList = new ItemsControl();
        writeOffsBody.Children.Add(writeOffsList);
        writeOffsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("WriteOffRows"));
        writeOffsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CreateLedgerPanel());
        writeOffsList.ItemTemplate = new FuncDataTemplate<WriteOffRowViewModel>((_, _) => CreateMoneyRow("TotalFormatted"));

        writeOffsBody.Children.Add(CreateFootnote("WriteOffsFootnote"));

        // Supply detail overlay
        var detailScrim = AddScrim(layout, "HasSelection");
        // The card is a child of the scrim, so presses inside the card also route through this
        // handler. It is registered for both the tunnel and bubble passes, and the final false
        // skips events already marked handled.
        detailScrim.AddHandler(InputElement.PointerPressedEvent, root.OnDetailScrimPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, false);
        detailScrim.AddHandler(InputElement.KeyDownEvent, root.OnDetailKeyDown, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, false);

        var detailCard = CreateCard(640);
        detailScrim.Child = detailCard;

        // The first row holds the sheet header, the second a hairline, and the third the scrolling
        // body, which takes the remaining height of the card.
        var detailGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        detailCard.Child = detailGrid;
        // This registers the Done button under the name DetailDone in nameScope. The button runs
        // CloseSupplyCommand.
        detailGrid.Children.Add(CreateSheetHeader("Поставка", "DetailDone", "CloseSupplyCommand", nameScope));

        var detailRule = new Hairline();
        detailGrid.Children.Add(detailRule);
        Grid.SetRow(detailRule, 1);

        var detailScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        detailGrid.Children.Add(detailScroll);
        Grid.SetRow(detailScroll, 2);

        var detailBody = new StackPanel { Margin = new Thickness(24, 16, 24, 28) };
        detailScroll.Content = detailBody;
        BindResource(detailBody, StackPanel.SpacingProperty, "SpacingBlock");

        var detailHeading = new StackPanel { Spacing = 2 };
        detailBody.Children.Add(detailHeading);

        var detailTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detailTitle.Classes.Add("blockTitle");
        detailTitle.Classes.Add("ink");
        // FallbackValue null clears the text while Selected is null, instead of leaving a failed
        // binding's default in place.
        detailTitle.Bind(TextBlock.TextProperty, new Binding("Selected.SupplierTitle") { FallbackValue = null });
        detailHeading.Children.Add(detailTitle);

        var detailSubtitle = new TextBlock();
        detailSubtitle.Classes.Add("secondary");
        detailSubtitle.Classes.Add("tnum");
        detailSubtitle.Classes.Add("inkSoft");
        detailSubtitle.Bind(TextBlock.TextProperty, new Binding("Selected.DateText") { FallbackValue = null });
        detailHeading.Children.Add(detailSubtitle);

        var itemsBlock = new Block { Title = "Состав" };
        detailBody.Children.Add(itemsBlock);
        itemsBlock.Bind(Block.NoteProperty, new Binding("Selected.ItemsNote") { FallbackValue = null });

        var itemsBody = new StackPanel();
        itemsBlock.Content = itemsBody;

        var itemsList = new ItemsControl();
        itemsBody.Children.Add(itemsList);
        // Every detail binding reads through Selected. The whole card's content follows whichever
        // supply is selected and empties when Selected is null.
        itemsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Selected.Items") { FallbackValue = null });
        itemsList.ItemTemplate = new FuncDataTemplate<SupplyItemRow>((_, _) => CreateBillLine());

        itemsBody.Children.Add(new BillRule());

        // The total line is fixed in the markup order. The item lines come first, then a rule,
        // then the total, whose value is bound to Selected.TotalFormatted.
        var totalLine = new BillLine { Label = "Итого", IsTotal = true };
        itemsBody.Children.Add(totalLine);
        totalLine.Bind(BillLine.ValueProperty, new Binding("Selected.TotalFormatted") { FallbackValue = null });

        var metaBlock = new Block { Title = "Сведения" };
        detailBody.Children.Add(metaBlock);

        var metaList = new ItemsControl();
        metaBlock.Content = metaList;
        metaList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Selected.Facts") { FallbackValue = null });
        metaList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CreateLedgerPanel());
        metaList.ItemTemplate = new FuncDataTemplate<SupplyMetaRow>((_, _) => CreateFactRow());

        // Store product overlay
        var productScrim = AddScrim(layout, "Shop.HasProductDetail");
        productScrim.AddHandler(InputElement.PointerPressedEvent, root.OnProductScrimPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, false);
        productScrim.AddHandler(InputElement.KeyDownEvent, root.OnProductKeyDown, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, false);

        var productCard = CreateCard(640);
        productScrim.Child = productCard;

        var productGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        productCard.Child = productGrid;
        productGrid.Children.Add(CreateSheetHeader("Товар", "ProductDone", "Shop.CloseProductCommand", nameScope));

        var productRule = new Hairline();
        productGrid.Children.Add(productRule);
        Grid.SetRow(productRule, 1);

        // The product body appears only while Shop.ProductDetail is a StoreProductViewModel.
        // Null content leaves the area empty.
        var productHost = CreateHost<StoreProductViewModel>("Shop.ProductDetail", CreateStoreProductDetailView);
        productGrid.Children.Add(productHost);
        Grid.SetRow(productHost, 2);

        // Store order overlay
        var orderScrim = AddScrim(layout, "Shop.HasOrderDetail");
        var orderCard = CreateCard(640);
        orderScrim.Child = orderCard;
        orderCard.Child = CreateHost<PurchaseOrderDetailViewModel>("Shop.OrderDetail", CreatePurchaseOrderDetailView);

        // New supply overlay
        var newSupplyScrim = AddScrim(layout, "HasDraft");
        // Sheets differ from cards only in style classes and width. The MaxWidth values are 1240
        // for a new supply, 780 for a write-off and 448 for an expense, so each sheet can shrink
        // on narrow windows.
        var newSupplySheet = CreateSheet(1240);
        newSupplyScrim.Child = newSupplySheet;
        newSupplySheet.Child = CreateHost<NewSupplyViewModel>("Draft", CreateNewSupplyView);

        // Write-off overlay
        var writeOffScrim = AddScrim(layout, "HasWriteOffDraft");
        var writeOffSheet = CreateSheet(780);
        writeOffScrim.Child = writeOffSheet;
        writeOffSheet.Child = CreateHost<WriteOffViewModel>("WriteOffDraft", CreateWriteOffView);

        // Expense overlay
        var expenseScrim = AddScrim(layout, "HasExpenseDraft");
        var expenseSheet = CreateSheet(448);
        expenseScrim.Child = expenseSheet;
        expenseSheet.Child = CreateHost<ExpenseViewModel>("ExpenseDraft", CreateExpenseView);

        // Attaches the collected names to the view; from here on, DetailDone and ProductDone can
        // be resolved.
        NameScope.SetNameScope(root, nameScope);
        // Completing the scope closes registration, so every Register call must happen before this
        // line.
        nameScope.Complete();
    }

    /// <summary>
    /// Binds the property to the resource observable, so the target updates whenever the resource
    /// found for the key changes. A direct lookup would read the value only once.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static Icon CreateIcon(string key, double size)
    {
        // The icon geometry comes from a resource key through BindResource. Only the size is fixed
        // here.
        var icon = new Icon { Size = size };
        BindResource(icon, Icon.DataProperty, key);
        return icon;
    }

    /// <summary>
    /// Lays out the icon, then the text, then the optional trailing control, with 8 units between
    /// them. With a null trailing control, only the icon and the text are added.
    /// </summary>
    private static StackPanel CreateIconLabel(string iconKey, double iconSize, string text, Control? trailing = null)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var icon = CreateIcon(iconKey, iconSize);
        icon.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        if (trailing != null)
        {
            panel.Children.Add(trailing);
        }
        return panel;
    }

    /// <summary>
    /// The button shows only an icon, so the same text is set as both the tooltip and the
    /// automation name. Otherwise it would have no readable label.
    /// </summary>
    private static Button CreateRefreshButton(string commandPath)
    {
        var button = new Button();
        button.Classes.Add("toolbarIcon");
        ToolTip.SetTip(button, "Обновить");
        AutomationProperties.SetName(button, "Обновить");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Content = CreateIcon("IconRefresh", 20);
        return button;
    }

    private static RadioButton CreateSegment(string text, string checkedPath, string commandPath)
    {
        var segment = new RadioButton { GroupName = "suppliesHalf", Content = text };
        segment.Classes.Add("segment");
        // OneWay means the checked state only flows from the view model to the control. A click
        // runs the command, and the bound flag then decides which segment reads as checked.
        segment.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.OneWay });
        segment.Bind(Button.CommandProperty, new Binding(commandPath));
        return segment;
    }

    private static TextBlock CreateFootnote(string textPath)
    {
        var footnote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        footnote.Classes.Add("footnote");
        footnote.Classes.Add("inkSoft");
        footnote.Bind(TextBlock.TextProperty, new Binding(textPath));
        return footnote;
    }

    /// <summary>
    /// Every scrim spans rows 0 to 2, covering the header and the switch as well as the content.
    /// Whether it appears depends on the styles for the "shown" class, which is toggled by the flag
    /// at shownPath.
    /// </summary>
    private static Border AddScrim(Grid layout, string shownPath)
    {
        var scrim = new Border();
        layout.Children.Add(scrim);
        Grid.SetRow(scrim, 0);
        Grid.SetRowSpan(scrim, 3);
        scrim.Classes.Add("scrim");
        scrim.BindClass("shown", new Binding(shownPath), null!);
        return scrim;
    }

    private static Border CreateCard(double maxWidth)
    {
        // Cards set padding to zero and clip to their bounds, so scrolling content inside is cut
        // at the card's edge. Sheets leave both to their styles.
        var card = new Border { MaxWidth = maxWidth, Padding = new Thickness(0), ClipToBounds = true };
        card.Classes.Add("overlayCard");
        return card;
    }

    private static Border CreateSheet(double maxWidth)
    {
        var sheet = new Border { MaxWidth = maxWidth };
        sheet.Classes.Add("overlayCard");
        sheet.Classes.Add("sheet");
        return sheet;
    }

    private static Grid CreateSheetHeader(string title, string doneName, string closeCommandPath, INameScope nameScope)
    {
        // The two star columns share the leftover width equally, which keeps the title in the
        // middle column centred whatever the Done button's width.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        Grid.SetRow(header, 0);
        header.Classes.Add("sheetHeader");

        var titleBlock = new TextBlock { Text = title };
        Grid.SetColumn(titleBlock, 1);
        titleBlock.Classes.Add("sheetTitle");
        header.Children.Add(titleBlock);

        var doneButton = new Button
        {
            Name = doneName,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = "Готово"
        };
        Grid.SetColumn(doneButton, 2);
        // The name is set on the button and also registered in the passed scope. Registering it is
        // what lets the root's Get<Button> lookup find it once the scope is attached.
        nameScope.Register(doneName, doneButton);
        doneButton.Classes.Add("ghost");
        doneButton.Bind(Button.CommandProperty, new Binding(closeCommandPath));
        header.Children.Add(doneButton);

        return header;
    }

    private static ContentControl CreateHost<T>(string contentPath, Func<Control> build)
    {
        var host = new ContentControl();
        // Content is the bound view model itself. When it matches T, the control returned by build
        // receives that view model as its DataContext.
        host.Bind(ContentControl.ContentProperty, new Binding(contentPath));
        // The template matches only T (not null, which FuncDataTemplate<T> takes), so other
        // content, such as an empty combo box's selection inside the sheet, falls through to other
        // templates in scope. Every time the template builds, build() is called again and returns a
        // fresh control.
        host.DataTemplates.Add(new FuncDataTemplate(typeof(T), (_, _) => build()));
        return host;
    }
}
