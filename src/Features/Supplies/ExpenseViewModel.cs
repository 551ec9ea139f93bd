/*
 * Backs a form for entering a cash expense from a name, free-typed amount text and an optional
 * category. Each edit runs FormChanged, which compares a fingerprint of the request body; when it
 * differs, it issues a new idempotency key and clears the negative-cash confirmation and the
 * error. Submitting sends through SuppliesStore. A cash-shortage failure shows a banner whose
 * confirm action resends the same body with negative cash allowed, under a key derived from the
 * first. InitializeAsync loads the categories, and SyncCategories rebuilds the list while keeping
 * the selection by id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Services;

namespace EldeVex.Features.Supplies;

public sealed partial class ExpenseViewModel : ObservableObject
{
    public const int NameLimit = 200;
    /// <summary>
    /// Maximum count of digits before the comma, enforced by LimitAmount.
    /// </summary>
    private const int AmountDigitsLimit = 9;

    private readonly SuppliesStore _store;
    private readonly Action<KassaExpenseDto> _onCreated;
    private readonly Action _onClose;
    private readonly Func<Task> _refreshRights;
    /// <summary>
    /// Idempotency key for the current form content; it is replaced only when the fingerprint
    /// changes.
    /// </summary>
    private string _idempotencyKey = Guid.NewGuid().ToString("N");
    private string _fingerprint;
    /// <summary>
    /// Set once the user confirms a shortage, so later submits of the same body go straight out
    /// with negative cash allowed.
    /// </summary>
    private bool _negativeAllowed;
    /// <summary>
    /// Raised while SyncCategories rebuilds the list, so selection changes made there do not each
    /// trigger FormChanged.
    /// </summary>
    private bool _isSyncingCategories;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private ExpenseCategoryOption _selectedCategory;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasError))] private string _errorMessage;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SubmitCommand))][NotifyPropertyChangedFor(nameof(SubmitTitle))] private bool _isSubmitting;
    [ObservableProperty] private CashShortageViewModel _cashShortage;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SubmitCommand))] private bool _isCashShortageVisible;

    /// <summary>The shift state is known and no shift is open.</summary>
    public bool ShowShiftWarning { get; }

    /// <summary>A category is optional; the first entry stands for none.</summary>
    public ObservableCollection<ExpenseCategoryOption> Categories { get; } = new();

    public ExpenseViewModel(SuppliesStore store, ShiftStore shift, Action<KassaExpenseDto> onCreated, Action onClose, Func<Task> refreshRights = null)
    {
        _store = store;
        _onCreated = onCreated;
        _onClose = onClose;
        _refreshRights = refreshRights;
        ShowShiftWarning = shift is { IsResolved: true, IsOpen: false };

        Categories.Add(new ExpenseCategoryOption(null, "Без статьи"));
        // Assigns the backing field, so no change handler runs before _fingerprint is captured.
        _selectedCategory = Categories[0];
        // Captured after the default selection, so a sync that leaves the body unchanged keeps
        // this key.
        _fingerprint = Fingerprint;
        SyncCategories();
    }

    public string CurrencySign => Money.Symbol;

    /// <summary>Only when the backend returned no categories at all.</summary>
    public string CategoryHint => Categories.Count <= 1 && _store.AreExpenseCategoriesResolved
        ? "Статьи расходов заводит владелец в админке"
        : null;

    public bool HasError => ErrorMessage != null;

    public string SubmitTitle => IsSubmitting
        ? "Вносим…"
        : AmountKopecks > 0
            ? "Внести расход · " + Money.RubFromKopecks(AmountKopecks)
            : "Внести расход";

    private string TrimmedName => Name.Trim();

    /// <summary>The entered amount in kopecks, rounded half away from zero.</summary>
    private long AmountKopecks => (long)Math.Round(MoneyInput.Parse(AmountText) * 100m, MidpointRounding.AwayFromZero);

    /// <summary>Everything that changes the body resets idempotency and the decline flow.</summary>
    private string Fingerprint => $"{TrimmedName}\n{AmountKopecks}\n{SelectedCategory?.Id}";

    public async Task InitializeAsync()
    {
        await _store.LoadExpenseCategoriesAsync();
        SyncCategories();
    }

    partial void OnNameChanged(string value)
    {
        if (value.Length > NameLimit)
        {
            // Cuts to NameLimit chars, or one fewer if the last kept char is a high surrogate, so
            // a pair is not split. The assignment re-runs this handler, which then calls
            // FormChanged.
            Name = value[..(char.IsHighSurrogate(value[NameLimit - 1]) ? NameLimit - 1 : NameLimit)];
            return;
        }
        FormChanged();
    }

    partial void OnAmountTextChanged(string value)
    {
        // Sanitizes, caps the integer digits and reformats; if the result differs, reassigning
        // re-runs this handler with the display form.
        var sanitized = LimitAmount(MoneyInput.Sanitize(value));
        var display = MoneyInput.Display(sanitized);
        if (display != value)
        {
            AmountText = display;
            return;
        }
        FormChanged();
    }

    partial void OnSelectedCategoryChanged(ExpenseCategoryOption value)
    {
        // During a sync, FormChanged is called once afterwards instead.
        if (!_isSyncingCategories) FormChanged();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closing is ignored while a request is in flight.
        if (!IsSubmitting) _onClose();
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private Task SubmitAsync()
    {
        var request = new CreateKassaExpenseRequestDto
        {
            Name = TrimmedName,
            Amount = AmountKopecks,
            CategoryId = SelectedCategory?.Id is { Length: > 0 } id ? id : null,
        };

        // After a confirmation, a retry reuses the derived key, so the server can match it to the
        // already confirmed attempt.
        return _negativeAllowed
            ? SendAsync(request.WithNegativeCashAllowed(), ConfirmedKey(_idempotencyKey))
            : SendAsync(request, _idempotencyKey);
    }

    /// <summary>
    /// For example, "abc" becomes "abc-neg". A separate key is needed because this body differs
    /// from the first attempt.
    /// </summary>
    private static string ConfirmedKey(string formKey) => formKey + "-neg";

    private async Task SendAsync(CreateKassaExpenseRequestDto request, string idempotencyKey)
    {
        IsSubmitting = true;
        ErrorMessage = null;

        try
        {
            var created = await _store.CreateExpenseAsync(request, idempotencyKey);
            IsCashShortageVisible = false;
            _onCreated(created);
        }
        // A shortage gets its own banner instead of the raw message.
        // Only for requests that did not allow a negative balance yet.
        catch (Exception ex) when (!(request.AllowNegativeCash ?? false)
                                   && KassaCashShortage.TryFrom(ex, out var shortage))
        {
            // The confirm action derives its key from the key used in this attempt, which is
            // always a plain one, because the filter excludes requests that already allow negative
            // cash.
            CashShortage = new CashShortageViewModel(shortage, () =>
            {
                _negativeAllowed = true;
                return SendAsync(request.WithNegativeCashAllowed(), ConfirmedKey(idempotencyKey));
            }, () => IsCashShortageVisible = false,
                "Если деньги брали не из ящика, отмените: такой расход вносит владелец в админке.");
            IsCashShortageVisible = true;
        }
        catch (Exception ex)
        {
            IsCashShortageVisible = false;
            ErrorMessage = ex.Message;

            // On a 403, rights are refreshed after the message is set, and only when a callback
            // was supplied.
            if (ex is ApiException { Status: 403 } && _refreshRights is not null)
                await _refreshRights();
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Blocked while the shortage banner is up, so the user must confirm or dismiss it first.
    /// </summary>
    private bool CanSubmit()
        => !IsSubmitting && !IsCashShortageVisible && TrimmedName.Length > 0 && AmountKopecks > 0;

    private static string LimitAmount(string sanitized)
    {
        var comma = sanitized.IndexOf(',');
        var integerDigits = comma < 0 ? sanitized.Length : comma;
        // For example, "1234567890,5" has 10 integer digits, so one char is removed at index 9,
        // giving "123456789,5".
        return integerDigits > AmountDigitsLimit ? sanitized.Remove(AmountDigitsLimit, integerDigits - AmountDigitsLimit) : sanitized;
    }

    /// <summary>Rebuilds the selectable list only when the loaded set actually changed.</summary>
    private void SyncCategories()
    {
        var loaded = _store.ExpenseCategories;
        // The leading "none" entry makes a matching list one longer than the loaded set.
        var unchanged = Categories.Count == loaded.Count + 1;
        for (var i = 0; unchanged && i < loaded.Count; i++)
            unchanged = Categories[i + 1].Id == loaded[i].Id && Categories[i + 1].Title == loaded[i].Name;

        if (!unchanged)
        {
            var selectedId = SelectedCategory?.Id;
            _isSyncingCategories = true;
            try
            {
                while (Categories.Count > 1) Categories.RemoveAt(Categories.Count - 1);
                foreach (var category in loaded) Categories.Add(new ExpenseCategoryOption(category.Id, category.Name));
                // Restores the selection by id, or falls back to "none" if that category is gone.
                SelectedCategory = Categories.FirstOrDefault(option => option.Id == selectedId) ?? Categories[0];
            }
            finally
            {
                _isSyncingCategories = false;
            }
            // Runs once after the rebuild, since the selection handler was suppressed.
            FormChanged();
        }

        // The hint depends on the count and on the store's resolved flag, so it is raised on every
        // sync.
        OnPropertyChanged(nameof(CategoryHint));
    }

    private void FormChanged()
    {
        var fingerprint = Fingerprint;
        if (fingerprint != _fingerprint)
        {
            _fingerprint = fingerprint;
            // New form: a fresh Idempotency-Key and a fresh decline flow.
            _idempotencyKey = Guid.NewGuid().ToString("N");
            _negativeAllowed = false;
            ErrorMessage = null;
        }

        // The title and CanSubmit depend on the name and amount, so both are refreshed even when
        // the fingerprint is unchanged.
        OnPropertyChanged(nameof(SubmitTitle));
        SubmitCommand.NotifyCanExecuteChanged();
    }
}

/// <summary>A backend expense category, or "no category" when <see cref="Id"/> is null.</summary>
public sealed class ExpenseCategoryOption
{
    public ExpenseCategoryOption(string id, string title)
    {
        Id = id;
        Title = title;
    }

    public string Id { get; }
    public string Title { get; }
    /// <summary>
    /// Lets a list without a template show the title.
    /// </summary>
    public override string ToString() => Title;
}
