/*
 * Edits one printer profile and writes each change straight back to the printer list. The
 * constructor takes a Clone of the given profile as a draft and copies its values into backing
 * fields. After that, each generated property setter runs its OnXChanged hook, which updates the
 * draft and calls Save. Save upserts a Clone of the draft into _print.Printers and calls the
 * changed callback. Section chips merge the section source's choices with the draft's own names,
 * and selected names missing from the source's directory can be created through the source. Print
 * commands send the draft to PrintService and pass the outcome to the toast callback.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Printing;

namespace EldeVex.Features.Settings.Printing;

/// <summary>
/// Редактор одного принтера. Правки сохраняются сразу: отдельной кнопки «Сохранить»
/// нет.
/// </summary>
public sealed partial class PrinterEditorViewModel : ObservableObject
{
    private readonly PrintService _print;
    private readonly PrinterSectionSource _sectionSource;
    /// <summary>
    /// _changed runs after every Save, _toast receives a print outcome together with its message,
    /// and _delete receives the draft's Id.
    /// </summary>
    private readonly Action _changed;
    private readonly Action<PrintOutcome, string> _toast;
    private readonly Action _close;
    private readonly Action<string> _delete;

    // Работа на копии: пока правка не введена, профиль в справочнике не тронут.
    private readonly PrinterProfile _draft;

    /// <summary>
    /// The callbacks let the owner react to saves, toasts, closing and deletion; the editor itself
    /// never removes anything from the printer list.
    /// </summary>
    public PrinterEditorViewModel(
        PrinterProfile profile,
        PrintService print,
        PrinterSectionSource sections,
        Action changed,
        Action<PrintOutcome, string> toast,
        Action close,
        Action<string> delete)
    {
        _draft = profile.Clone();
        _print = print;
        _sectionSource = sections;
        _changed = changed;
        _toast = toast;
        _close = close;
        _delete = delete;

        // Backing fields are assigned directly, not through the properties, so no OnXChanged hook
        // and no Save runs while the form is being filled.
        _name = _draft.Name;
        _host = _draft.Host;
        _port = _draft.Port;
        _transport = _draft.Transport;
        _printOnAdd = _draft.PrintOnAdd;
        _printOnPayment = _draft.PrintOnPayment;
        _kitchenFormat = _draft.KitchenFormat;
        _manualPrint = _draft.ManualPrint;
        // A PaperChars of 48 or more shows as wide. Any other value shows as narrow and stays as
        // it is in the draft until IsWide actually changes, so a stored 42 survives a click on the
        // already selected narrow chip.
        _isWide = _draft.PaperChars >= 48;
        _isWin1251 = _draft.CharsetWin1251;
        // The box starts empty when SkipCodePage is set, even if CodePage holds a number, and also
        // when CodePage is null.
        _codePageText = _draft.SkipCodePage ? string.Empty
            : _draft.CodePage?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        _largeFont = _draft.LargeFont;
        _openCashDrawer = _draft.OpenCashDrawer;
        _printAsImage = _draft.PrintAsImage;
        _isActive = _draft.IsActive;

        BuildSections();
        BuildPageChips();

        // Cleared only after both chip lists are built, so Save does nothing until construction is
        // complete.
        _loading = false;
    }

    public string Id => _draft.Id;

    /// <summary>
    /// Only an empty name falls back to the default label; a name of spaces has nonzero length and
    /// is shown as is.
    /// </summary>
    public string Title => Name.Length > 0 ? Name : "Принтер";

    // ===== Подключение ======================================================

    /// <summary>
    /// Бланк у LAN: адрес — только IP, а «COM3»/«имя принтера Windows» сюда вводить
    /// бессмысленно. У USB/COM имя порта и есть адрес целиком.
    /// </summary>
    public bool IsLan => Transport == PrinterTransport.Lan;
    public bool IsUsb => Transport == PrinterTransport.Usb;
    public bool IsSerial => Transport == PrinterTransport.Serial;

    public string AddressTitle => PrinterTransports.AddressTitle(Transport);
    public string AddressPlaceholder => PrinterTransports.AddressPlaceholder(Transport);

    /// <summary>
    /// Every transport other than Usb and Serial, Lan included, gets the network port hint.
    /// </summary>
    public string TransportHint => Transport switch
    {
        PrinterTransport.Usb =>
            "Имя принтера — как в «Устройства и принтеры». Касса печатает в него RAW-заданием, минуя драйвер: только так проходят команды ESC/POS. Проще выбрать принтер в «Найти принтер».",
        PrinterTransport.Serial =>
            "Имя порта вида COM3. Скорость порта касса не меняет — она берётся из свойств порта в Диспетчере устройств, и второй набор параметров здесь только разошёлся бы с системным.",
        _ =>
            "Порт RAW/ESC-POS — почти всегда 9100. 631 — это IPP, ESC/POS через него не пройдёт.",
    };

    /// <summary>
    /// Also the CanExecute of all four print commands, which is why _host raises CanExecuteChanged
    /// for each of them.
    /// </summary>
    public bool CanPrint => Host.Trim().Length > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))]
    private string _name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPrint)), NotifyCanExecuteChangedFor(nameof(TestCommand))]
    [NotifyCanExecuteChangedFor(nameof(ProbeCodePagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ProbeAllCodePagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelfTestCommand))]
    private string _host;

    [ObservableProperty]
    private int _port;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLan)), NotifyPropertyChangedFor(nameof(IsUsb))]
    [NotifyPropertyChangedFor(nameof(IsSerial))]
    [NotifyPropertyChangedFor(nameof(AddressTitle))]
    [NotifyPropertyChangedFor(nameof(AddressPlaceholder))]
    [NotifyPropertyChangedFor(nameof(TransportHint))]
    private PrinterTransport _transport;

    // ===== Печать ===========================================================

    /// <summary>
    /// При кухонном формате ручная печать недоступна. Гасим её только в бланке,
    /// не трогая данные: галочка ручной печати в профиле остаётся как была.
    /// </summary>
    public bool CanManualPrint => !KitchenFormat;

    /// <summary>
    /// The stored ManualPrint flag counts only while kitchen format is off: ManualPrint true with
    /// KitchenFormat true gives false here, and the auto triggers are shown again.
    /// </summary>
    public bool IsManualPrint => ManualPrint && !KitchenFormat;

    /// <summary>Авторегистрация не применяется к пречеку — галочек просто нет.</summary>
    public bool ShowAutoTriggers => !IsManualPrint;

    /// <summary>
    /// These computed properties have no fields of their own, so the flags they read must announce
    /// them, or the view would keep stale values.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanManualPrint)), NotifyPropertyChangedFor(nameof(IsManualPrint))]
    [NotifyPropertyChangedFor(nameof(ShowAutoTriggers))]
    [NotifyPropertyChangedFor(nameof(TriggerHint))]
    private bool _kitchenFormat;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TriggerHint))]
    private bool _printOnAdd;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TriggerHint))]
    private bool _printOnPayment;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsManualPrint)), NotifyPropertyChangedFor(nameof(ShowAutoTriggers))]
    [NotifyPropertyChangedFor(nameof(TriggerHint))]
    private bool _manualPrint;

    /// <summary>
    /// Чем именно принтер участвует в заказах.
    /// </summary>
    public string TriggerHint => IsManualPrint
        ? "Пречек печатается только по кнопке «Пречек» под блюдами заказа. Печать идёт по локальной сети — интернет не нужен."
        : PrintOnAdd || PrintOnPayment
            ? "Заказ, отменённый целиком, уходит на все принтеры маршрута: повар должен узнать, что блюдо снято с готовки."
            : "Ни один триггер не включён — этот принтер печатает только по кнопке «Тест».";

    // ===== Что печатать =====================================================

    /// <summary>
    /// Чипы разделов: варианты из источника разделов плюс уже выбранные в профиле.
    /// </summary>
    public ObservableCollection<SectionChipViewModel> Sections { get; } = new();

    public bool HasSections => Sections.Count > 0;

    /// <summary>
    /// Reads the draft list directly, so every method that changes SectionNames raises SectionsHint
    /// itself.
    /// </summary>
    public string SectionsHint => _draft.SectionNames.Count > 0
        ? "Принтер получит только позиции этих разделов: " + string.Join(", ", _draft.SectionNames) + "."
        : "Ничего не выбрано — принтер печатает все позиции заказа.";

    /// <summary>
    /// Выбранные разделы, которых нет в справочнике админки: блюда туда не
    /// назначить, и принтер их не получит.
    /// </summary>
    public bool HasLocalOnly => _localOnly.Count > 0;

    public string LocalOnlyText =>
        string.Join(", ", _localOnly.Select(n => $"«{n}»"))
        + " — нет в админке: блюда туда не назначить, и принтер их не получит. "
        + "Создайте разделы в справочнике заведения.";

    /// <summary>
    /// While a section is being created remotely, both creating commands are disabled and their
    /// button captions change.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCustomSectionCommand))]
    [NotifyPropertyChangedFor(nameof(CreateSectionTitle))]
    [NotifyPropertyChangedFor(nameof(CreateLocalOnlyTitle))]
    [NotifyCanExecuteChangedFor(nameof(CreateLocalOnlyCommand))]
    private bool _isSectionBusy;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCustomSectionCommand))]
    private string _customSection = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSectionError))]
    private string? _sectionError;

    /// <summary>
    /// Replaced as a whole by RefreshLocalOnly; LocalOnlyText and HasLocalOnly read it.
    /// </summary>
    private List<string> _localOnly = new();

    public string CreateSectionTitle => IsSectionBusy ? "Создаём…" : "Создать";

    public string CreateLocalOnlyTitle => IsSectionBusy ? "Создаём…" : "Создать в админке";

    /// <summary>
    /// A null error counts as no error.
    /// </summary>
    public bool HasSectionError => (SectionError ?? "").Length > 0;

    // ===== Бланк и печать ===================================================

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNarrow))]
    private bool _isWide;

    public bool IsNarrow => !IsWide;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCp866))]
    private bool _isWin1251;

    public bool IsCp866 => !IsWin1251;

    // Номер кодовой страницы — ручной ввод в «Дополнительно».
    [ObservableProperty]
    private string _codePageText;

    public ObservableCollection<CodePageChipViewModel> PageChips { get; } = new();

    public string EncodingLabel => _draft.EncodingLabel;

    // «Дополнительно» по умолчанию свёрнуто.
    [ObservableProperty]
    private bool _isAdvancedExpanded;

    [ObservableProperty]
    private bool _largeFont;

    [ObservableProperty]
    private bool _openCashDrawer;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTextMode))]
    private bool _printAsImage;

    public bool IsTextMode => !PrintAsImage;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isDeleteConfirmVisible;

    /// <summary>
    /// Guards Save; starts true and is cleared at the end of the constructor.
    /// </summary>
    private bool _loading = true;

    private void BuildSections()
    {
        // Deduplicates with current-culture case-insensitive matching, and source choices come
        // first, so their spelling wins: source "Bar" and draft "bar " give one chip "Bar", shown
        // selected because SameSection ignores case and edge spaces. Blank names are skipped.
        var known = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var names = _sectionSource.Choices();
        Sections.Clear();
        foreach (var raw in names.Concat(_draft.SectionNames))
        {
            var name = raw.Trim();
            if (name.Length == 0 || !known.Add(name)) continue;
            Sections.Add(new SectionChipViewModel(name)
            {
                IsSelected = _draft.SectionNames.Any(s => SameSection(s, name)),
            });
        }
        // The rebuilt chips need their local-only flags set again, and the local-only list must
        // match the current draft.
        RefreshLocalOnly();
        OnPropertyChanged(nameof(HasSections));
    }

    private void RefreshLocalOnly()
    {
        // A chip is flagged only when it is selected and its name matches a draft name that is
        // absent from the source's directory.
        _localOnly = PrinterSections.LocalOnly(_draft.SectionNames, _sectionSource.Directory());
        foreach (var chip in Sections)
            chip.IsLocalOnly = chip.IsSelected && _localOnly.Any(n => SameSection(n, chip.Name));
        OnPropertyChanged(nameof(HasLocalOnly));
        OnPropertyChanged(nameof(LocalOnlyText));
        CreateLocalOnlyCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ToggleSection(SectionChipViewModel chip)
    {
        // The chip is flipped first and then mirrored into the draft. A name is added only if no
        // spelling of it is present, while removal drops every matching spelling.
        chip.IsSelected = !chip.IsSelected;
        if (chip.IsSelected)
        {
            if (_draft.SectionNames.All(s => !SameSection(s, chip.Name)))
                _draft.SectionNames.Add(chip.Name);
        }
        else
        {
            _draft.SectionNames.RemoveAll(s => SameSection(s, chip.Name));
        }

        RefreshLocalOnly();
        OnPropertyChanged(nameof(SectionsHint));
        Save();
    }

    /// <summary>
    /// Имена разделов совпадают без учёта регистра и пробелов по краям.
    /// </summary>
    private static bool SameSection(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.CurrentCultureIgnoreCase);

    [RelayCommand(CanExecute = nameof(CanAddCustomSection))]
    private async Task AddCustomSectionAsync()
    {
        // Blank input is ignored here as well as through CanExecute.
        var name = CustomSection.Trim();
        if (name.Length == 0) return;

        // Если источник умеет создавать разделы, раздел заводится в админке,
        // и дальше берётся имя из её ответа.
        SectionError = null;
        // With a Create delegate the returned name replaces the typed one. On an exception its
        // message is shown, the typed text stays and the draft is untouched, and finally clears
        // the busy flag even on failure. Without Create the typed name goes only into the draft.
        if (_sectionSource.Create is { } create)
        {
            IsSectionBusy = true;
            try { name = await create(name); }
            catch (Exception ex) { SectionError = ex.Message; return; }
            finally { IsSectionBusy = false; }
        }

        // The input is cleared only once the name is known to be added.
        CustomSection = string.Empty;
        if (_draft.SectionNames.All(s => !SameSection(s, name)))
            _draft.SectionNames.Add(name);
        // A full rebuild merges the new name with the source choices and removes duplicates,
        // instead of appending one chip.
        BuildSections();
        OnPropertyChanged(nameof(SectionsHint));
        Save();
    }

    private bool CanAddCustomSection() =>
        CustomSection.Trim().Length > 0 && !IsSectionBusy;

    // Создание — осознанное действие по кнопке.
    [RelayCommand(CanExecute = nameof(CanCreateLocalOnly))]
    private async Task CreateLocalOnlyAsync()
    {
        // Without a Create delegate there is nothing to do, although CanExecute already requires
        // one.
        if (_sectionSource.Create is not { } create) return;
        IsSectionBusy = true;
        SectionError = null;

        // Maps each local-only name to the name Create returned for it, matched
        // case-insensitively.
        var renames = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        // Iterates over a snapshot of _localOnly. The first failure ends the loop, but names
        // created before it stay in renames and are still applied: with three names and the second
        // failing, the first is renamed and the error is shown.
        try
        {
            // Последовательно, по одному разделу.
            foreach (var name in _localOnly.ToList())
                renames[name] = await create(name);
        }
        catch (Exception ex) { SectionError = ex.Message; }
        finally { IsSectionBusy = false; }

        if (renames.Count == 0) return; // без этого Save метил бы _changed при пустом переходе

        // The renamed list replaces the contents of the same SectionNames list object through
        // Clear and AddRange.
        var applied = PrinterSections.ApplyRenames(_draft.SectionNames, renames);
        _draft.SectionNames.Clear();
        _draft.SectionNames.AddRange(applied);
        BuildSections();
        OnPropertyChanged(nameof(SectionsHint));
        Save();
    }

    private bool CanCreateLocalOnly() =>
        _sectionSource.Create != null && !IsSectionBusy;

    [RelayCommand]
    private void SelectTransport(string? raw)
    {
        // Setting Transport saves through its hook. For Lan, a port of 0 or 70000 is reset to
        // 9100, which saves a second time through OnPortChanged.
        Transport = PrinterTransports.Parse(raw);
        // Переход в LAN с негодным портом возвращает стандартный 9100.
        if (Transport == PrinterTransport.Lan && Port is <= 0 or > 65535)
            Port = 9100;
    }

    [RelayCommand]
    private void SelectPaper(string? chars)
    {
        // Any value other than "48", null included, selects narrow paper.
        IsWide = chars == "48";
    }

    [RelayCommand]
    private void SelectCharset(string? raw)
    {
        // Any value other than "1251" selects CP866. The chips are rebuilt because the common page
        // list depends on the charset. If the current page is not in the new list, no chip is
        // selected.
        IsWin1251 = raw == "1251";
        BuildPageChips();
    }

    [RelayCommand]
    private void SelectPage(CodePageChipViewModel chip)
    {
        // Setting the text first runs OnCodePageTextChanged: for a numbered chip the hook already
        // stores and saves the page, so this method saves it again. For the null chip the empty
        // text fails to parse, and only the two lines below switch the draft to skipping.
        CodePageText = chip.Page?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        _draft.CodePage = chip.Page;
        _draft.SkipCodePage = chip.Page is null;
        SyncPageChips();
        OnPropertyChanged(nameof(EncodingLabel));
        Save();
    }

    [RelayCommand]
    private void ToggleAdvanced() => IsAdvancedExpanded = !IsAdvancedExpanded;

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task TestAsync()
    {
        // The draft is printed as it is now, including unsaved-looking state such as a host of
        // spaces being trimmed already by OnHostChanged.
        _toast(await _print.PrintTestAsync(_draft), $"Тест отправлен на {Title}");
    }

    /// <summary>Пробная печать кандидатов кодовых страниц: остаётся вбить номер,
    /// который читается.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task ProbeCodePagesAsync()
    {
        // The message reports how many candidate pages were sent, taken from the array length.
        var pages = TextEncoding.CandidatePages;
        _toast(await _print.PrintCodePageTestAsync(_draft, pages),
            $"Подбор отправлен: {pages.Length} вариантов. Вбейте номер, который читается.");
    }

    /// <summary>Полный перебор кодовых страниц.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task ProbeAllCodePagesAsync()
    {
        var pages = TextEncoding.AllPages;
        _toast(await _print.PrintCodePageTestAsync(_draft, pages),
            $"Полный перебор отправлен: {pages.Length} строк.");
    }

    /// <summary>Сервисный чек.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task SelfTestAsync()
    {
        _toast(await _print.PrintSelfTestAsync(_draft), "Сервисный чек отправлен");
    }

    [RelayCommand]
    private void RequestDelete() => IsDeleteConfirmVisible = true;

    [RelayCommand]
    private void DismissDelete() => IsDeleteConfirmVisible = false;

    [RelayCommand]
    private void ConfirmDelete()
    {
        // The confirmation is hidden first, then the Id goes to the owner's callback.
        IsDeleteConfirmVisible = false;
        _delete(_draft.Id);
    }

    [RelayCommand]
    private void Close() => _close();

    partial void OnNameChanged(string value)
    {
        // The name is stored untrimmed, unlike the host.
        _draft.Name = value;
        Save();
    }

    partial void OnHostChanged(string value)
    {
        // The property keeps what the user typed, spaces included, while the draft gets the
        // trimmed value.
        _draft.Host = value.Trim();
        Save();
    }

    partial void OnPortChanged(int value)
    {
        // Out-of-range values are saved as 9100 while Port keeps the entered number: 70000 stays
        // in the box, but 9100 is stored.
        _draft.Port = value is > 0 and < 65536 ? value : 9100;
        Save();
    }

    partial void OnTransportChanged(PrinterTransport value)
    {
        _draft.Transport = value;
        Save();
    }

    partial void OnKitchenFormatChanged(bool value)
    {
        _draft.KitchenFormat = value;
        Save();
    }

    partial void OnPrintOnAddChanged(bool value)
    {
        _draft.PrintOnAdd = value;
        Save();
    }

    partial void OnPrintOnPaymentChanged(bool value)
    {
        _draft.PrintOnPayment = value;
        Save();
    }

    partial void OnManualPrintChanged(bool value)
    {
        _draft.ManualPrint = value;
        Save();
    }

    partial void OnIsWideChanged(bool value)
    {
        // Only two widths are ever written back: 48 or 32.
        _draft.PaperChars = value ? 48 : 32;
        Save();
    }

    partial void OnIsWin1251Changed(bool value)
    {
        _draft.CharsetWin1251 = value;
        // EncodingLabel is read from the draft, so it is raised after the draft changes. The code
        // page number is left unchanged.
        OnPropertyChanged(nameof(EncodingLabel));
        Save();
    }

    /// <summary>
    /// Номер кодовой страницы — свободный ввод: бумага бывает и с прошивками,
    /// которых нет ни в одном готовом списке кассовых чипов. Отфильтровываем
    /// заодно вставленный или набранный с НЕ-цифровой раскладки мусор.
    /// </summary>
    partial void OnCodePageTextChanged(string value)
    {
        // Keeps at most three ASCII digits. If that changes the text, the property is reassigned,
        // the hook runs again with the clean text, and that second pass does the saving: "1a78"
        // becomes "178", which is stored.
        var clean = new string(value.Where(char.IsAsciiDigit).Take(3).ToArray());
        if (clean != value) { CodePageText = clean; return; }
        // Out-of-range or empty text leaves the draft unchanged. "999" stays in the box but is not
        // saved, and clearing the box does not turn on skipping.
        if (!int.TryParse(clean, CultureInfo.InvariantCulture, out var page) || page is < 0 or > 255) return;
        _draft.CodePage = page;
        _draft.SkipCodePage = false;
        SyncPageChips();
        OnPropertyChanged(nameof(EncodingLabel));
        Save();
    }

    partial void OnLargeFontChanged(bool value)
    {
        _draft.LargeFont = value;
        Save();
    }

    partial void OnOpenCashDrawerChanged(bool value)
    {
        _draft.OpenCashDrawer = value;
        Save();
    }

    partial void OnPrintAsImageChanged(bool value)
    {
        _draft.PrintAsImage = value;
        Save();
    }

    partial void OnIsActiveChanged(bool value)
    {
        _draft.IsActive = value;
        Save();
    }

    private void BuildPageChips()
    {
        PageChips.Clear();
        foreach (var page in IsWin1251 ? TextEncoding.CommonPages1251 : TextEncoding.CommonPages866)
            PageChips.Add(new CodePageChipViewModel(page));
        // The trailing null chip stands for SkipCodePage.
        PageChips.Add(new CodePageChipViewModel(null));
        SyncPageChips();
    }

    private void SyncPageChips()
    {
        // Skipping maps to null, and so does a null CodePage without skipping, so the null chip
        // lights in both cases. A typed page missing from the list lights no chip.
        var current = _draft.SkipCodePage ? null : _draft.CodePage;
        foreach (var chip in PageChips)
            chip.IsSelected = chip.Page == current;
    }

    private void Save()
    {
        // Пока конструктор заполняет поля, сохранять нечего.
        if (_loading) return;
        // Every setter hook ends here, so each single field change becomes its own upsert followed
        // by the changed callback.
        _print.Printers.Upsert(_draft.Clone());
        _changed();
    }
}
