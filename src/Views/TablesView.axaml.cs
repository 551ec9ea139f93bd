/*
 * Code-behind for the tables screen, which only loads its markup, together with the view-model
 * classes the screen binds to: section tabs, table cards and merge-pick rows. Almost all card and
 * tab properties are get-only values computed once from the constructor arguments. A change in
 * selection or table data therefore needs a new instance rather than an update. TableCardVm
 * delegates colours, labels, row span and reservation text to TableGridPaint. The board and
 * sections it passes may be null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EldeVex.Core.Networking.Dto;
using EldeVex.Services;
using EldeVex.ViewModels;

namespace EldeVex.Views;

/// <summary>
/// Шахматка столов — порт Android <c>HomeScreen.kt</c> (TableGrid). Секции вкладок, сетка столов с цветами свободен/занят/оплачен,
/// граф со стеблем, курсы, выбор ведомости.
/// </summary>
public partial class TablesView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML layout associated with this control.
    /// </summary>
    public TablesView() { InitializeComponent(); }
}

/// <summary>Кнопка-таб секции (с подсветкой активной).</summary>
public sealed class SectionTabVm(MenuSectionDto section, bool isSelected)
{
    public MenuSectionDto Section { get; } = section;
    /// <summary>
    /// TabText is recomputed on every read. Custom sections get a pencil mark appended to the
    /// title.
    /// </summary>
    public string TabText => Section.Title + (section.IsCustom ? " ✎" : string.Empty);
    /// <summary>
    /// The three brushes are fixed at construction from isSelected, so highlighting another tab
    /// means building new tab objects.
    /// </summary>
    public IBrush Fill { get; } = isSelected ? new SolidColorBrush(Color.Parse("#2C2C33")) : new SolidColorBrush(Color.Parse("#18181B"));
    public IBrush BorderBrush { get; } = isSelected ? new SolidColorBrush(Color.Parse("#3F3F46")) : new SolidColorBrush(Color.Parse("#27272A"));
    public IBrush Foreground { get; } = isSelected ? new SolidColorBrush(Color.Parse("#FAFAFA")) : new SolidColorBrush(Color.Parse("#A1A1AA"));
}

/// <summary>Карточка стола: Android <c>TableGrid.TableCell</c> + визуал (das* + граф со стеблем).</summary>
public sealed class TableCardVm(TableDto t, bool isSelected, bool hasPrintedKitchen, int? headCourseMinNumber,
    MenuBoardDto? board, IReadOnlyList<MenuSectionDto>? sections)
{
    public TableDto Table { get; } = t;
    /// <summary>
    /// Tables without stored dimensions fall back to 118 by 86.
    /// </summary>
    public double Width { get; } = t.Width ?? 118.0;
    public double Length { get; } = t.Length ?? 86.0;
    public IBrush Fill { get; } = TableGridPaint.FillBrush(t);
    public IBrush BorderBrush { get; } = isSelected
        ? new SolidColorBrush(TableGridPaint.SolidColorUi(TableGridPaint.SelectedBorderArgb))
        : new SolidColorBrush(TableGridPaint.SolidColorUi(TableGridPaint.BorderArgb(t)));
    public double BorderThickness { get; } = isSelected ? 2.0 : 1.0;
    /// <summary>
    /// The STP pill shows only when the service is enabled and the recipient phone is non-blank
    /// after trimming.
    /// </summary>
    public bool ActiveStpPill { get; } = t.StpServiceEnabled && (t.StpRecipientPhone?.Trim().Length ?? 0) > 0;
    public string WaiterText { get; } = TableGridPaint.WaiterLabel(t);
    /// <summary>
    /// A missing table number becomes a single space rather than an empty string.
    /// </summary>
    public string NumberText { get; } = t.TableNumber?.ToString() ?? " ";
    public string NumberPostfix { get; } = TableGridPaint.NumberPostfix(t, hasPrintedKitchen);
    public IBrush NumberColor { get; } = new SolidColorBrush(TableGridPaint.NumberTitleColorUi(t));
    public string GuestText { get; } = t.GuestCount.ToString();
    public bool HasGuests { get; } = t.GuestCount > 0;
    public int BillAmount { get; } = t.BillAmount;
    public string BillText { get; } = $"{t.BillAmount} сом";
    public bool HasBill { get; } = t.BillAmount > 0;
    public string CheckLabel { get; } = t.CheckCode ?? string.Empty;
    public bool HasCheck { get; } = !string.IsNullOrEmpty(t.CheckCode);
    public bool CanGoToOrder { get; } = TableGridPaint.CanGoToOrder(t);
    /// <summary>
    /// RowSpan and the reservation caption both take the same, possibly null, board and sections.
    /// </summary>
    public int RowSpan { get; } = TableGridPaint.ReservedTableRowSpan(t, board, sections);
    public string ReserveCaption { get; } = BuildReserveCaption(t, board, sections);
    public string ReserveTime { get; } = TableGridPaint.ReservationTimeOnly(t.ReservationAtIso);
    public string ReserveName { get; } = t.ReservationGuestName ?? string.Empty;
    public string ReserveContact { get; } = TableGridPaint.BuildReserveContactLine(t);
    public bool ShowAwaitingThank { get; } = t.AwaitingThankGuest;
    public IBrush AiAwaitingFill { get; } = BuildAiAwaitingFill(t.AwaitingThankGuest);
    public IBrush AiAwaitingBorder { get; } = BuildAiAwaitingBorder(t.AwaitingThankGuest);
    public double AiAwaitingThickness { get; } = t.AwaitingThankGuest ? 2.0 : 1.0;
    public static double CellHeightFor(TableDto t) => TableGridPaint.ReservedTableHeightDp(t);

    /// <summary>
    /// The plain caption is "Бронь" plus the time when present. It is used when board or sections
    /// are null or the table is not two-cell reserved. Otherwise the cell count is added, and
    /// counts below 2 still print 2. Example: time "19:30" and 3 cells give "Бронь 19:30 · 3 яч.".
    /// </summary>
    private static string BuildReserveCaption(TableDto t, MenuBoardDto? b, IReadOnlyList<MenuSectionDto>? sections)
    {
        var hm = TableGridPaint.ReservationTimeOnly(t.ReservationAtIso);
        if (b is null || sections is null || !TableGridPaint.IsTableTwoCellReserved(t, b, sections))
        {
            return string.IsNullOrEmpty(hm) ? "Бронь" : $"Бронь {hm}";
        }

        var n = TableGridPaint.ReservedTableCellsForLayout(b, sections, t);
        if (n >= 2)
        {
            return string.IsNullOrEmpty(hm) ? $"Бронь · {n} яч." : $"Бронь {hm} · {n} яч.";
        }

        return string.IsNullOrEmpty(hm) ? "Бронь · 2 яч." : $"Бронь {hm} · 2 яч.";
    }

    /// <summary>
    /// Not awaiting gives the same colour channels with alpha 0, so the fill is fully transparent.
    /// </summary>
    private static IBrush BuildAiAwaitingFill(bool awaiting)
        => new SolidColorBrush(
            awaiting
                ? Color.FromArgb(0x4C, 0x2E, 0xD9, 0xA9)
                : Color.FromArgb(0, 0x2E, 0xD9, 0xA9));

    /// <summary>
    /// The border is fully transparent when not awaiting. The thickness still drops to 1 in that
    /// case.
    /// </summary>
    private static IBrush BuildAiAwaitingBorder(bool awaiting)
        => new SolidColorBrush(
            awaiting
                ? Color.FromRgb(0x2E, 0xD9, 0xA9)
                : Color.FromArgb(0, 0, 0, 0));
}

/// <summary>
/// Строка выбора стола для объединения счёта: стол и его настройка оплаты.
/// </summary>
public sealed class PickedTableMergeRow(string tableId, PaymentSettingDto setting)
{
    /// <summary>
    /// Pairs a table ID with its payment setting for the merge list. ChainLabel is read from the
    /// setting on each access.
    /// </summary>
    public string TableId { get; } = tableId;
    public PaymentSettingDto Setting { get; } = setting;

    /// <summary>Подпись в цепочке спец. терминала (стол + провайдер).</summary>
    public string ChainLabel => Setting.ChainLabelForMerge;
}
