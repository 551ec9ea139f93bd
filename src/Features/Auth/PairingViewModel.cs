using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Services;

namespace EldeVex.Features.Auth;

/// <summary>
/// Экран привязки кассы к заведению: ввод с клавиатуры и вставка 6-значного кода.
/// На ошибку (неверный, истёкший код) показывается сообщение, поле очищается и ввод
/// начинается заново.
/// </summary>
public sealed partial class PairingViewModel : ObservableObject
{
    /// <summary>
    /// Sets the cell count, the length that triggers auto-submit and how many digits a paste keeps.
    /// </summary>
    public const int CodeLength = 6;

    /// <summary>Подсказка, дописываемая к ошибке с сервера, для перепроверки выбранной страны.</summary>
    public const string CountryHint = "Проверьте, что страна выбрана верно.";

    public const string OtherServerTitle = "Другой сервер";

    private readonly PairingApi _pairing;
    private readonly InstanceDirectory? _instances;
    private string _code = string.Empty;

    public PairingViewModel(PairingApi pairing, InstanceDirectory? instances = null)
    {
        _pairing = pairing;
        _instances = instances;

        Cells = new ObservableCollection<CodeCellViewModel>(
            Enumerable.Range(0, CodeLength).Select(_ => new CodeCellViewModel()));

        // Without a directory the country list stays empty, so ShowCountry is false and the
        // country hint is never added.
        if (_instances is not null)
        {
            _countries = _instances.Instances;
            _instances.PropertyChanged += OnInstancesChanged;
        }

        SyncCells();
    }

    public ObservableCollection<CodeCellViewModel> Cells { get; }

    /// <summary>Наверху появляется список только когда есть из чего выбирать.</summary>
    public bool ShowCountry => Countries.Count >= 2;

    /// <summary>Выбранный пункт выпадающего списка.</summary>
    public ServerInstance? SelectedCountry
    {
        get => _instances?.Selected;
        set
        {
            // Ignores null, an unchanged value and any change while a code is being submitted; the
            // directory is not touched.
            if (value is null || _instances is null || IsSubmitting || value == _instances.Selected)
            {
                return;
            }

            // Clears the old error because it came from the previously selected server.
            ErrorMessage = null;

            if (!_instances.Select(value))
            {
                // Переход на другое заведение не дали — выпадающий список вернётся
                // выбранным пунктом, чтобы не разъехались окно и отображение.
                OnPropertyChanged(nameof(SelectedCountry));
            }
        }
    }

    /// <summary>Свежий список при показе.</summary>
    public void OnShown() => _ = _instances?.RefreshAsync();

    private void OnInstancesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_instances is null)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(InstanceDirectory.Instances):
                Countries = _instances.Instances;
                // The list was replaced, so the binding re-reads the selection against the new
                // items.
                OnPropertyChanged(nameof(SelectedCountry));
                break;
            case nameof(InstanceDirectory.Selected):
                OnPropertyChanged(nameof(SelectedCountry));
                break;
        }
    }

    /// <summary>
    /// Ответы сервера показываются как есть.
    /// <para>
    /// При неверно выбранной стране сервер отвечает просто «код не найден», поэтому к отказу
    /// сервера (4xx, кроме 402, 409 и 429) дописывается просьба проверить страну — только когда
    /// список стран показан. Сбой сети к стране не относится.
    /// </para>
    /// </summary>
    private string DescribeFailure(Exception ex)
    {
        // For example, a 404 with the list shown gets the hint, while a 429 or a network exception
        // keeps its message unchanged.
        if (ShowCountry && ex is ApiException { Status: >= 400 and < 500 } api
            && api.Status is not (402 or 409 or 429))
        {
            return WithCountryHint(ex.Message);
        }

        return ex.Message;
    }

    /// <summary>
    /// <paramref name="message"/> — предложение с точкой или без неё; подсказка дописывается
    /// отдельным предложением.
    /// </summary>
    internal static string WithCountryHint(string message)
    {
        // A message that is empty or only whitespace becomes the hint alone.
        string text = message.TrimEnd();
        if (text.Length == 0)
        {
            return CountryHint;
        }

        // "Code not found" becomes "Code not found. " plus the hint; "Code not found." only gets a
        // space.
        bool closed = text[^1] is '.' or '!' or '?' or '…';
        return closed ? $"{text} {CountryHint}" : $"{text}. {CountryHint}";
    }

    /// <summary>Привязка прошла успешно.</summary>
    public event EventHandler<DevicePairingSession>? Paired;

    /// <summary>Из трёх состояний ниже истинно не более одного.</summary>
    public bool ShowError => !IsSubmitting && !string.IsNullOrEmpty(ErrorMessage);

    public bool ShowSuccess => !IsSubmitting && string.IsNullOrEmpty(ErrorMessage) && !string.IsNullOrEmpty(EstablishmentName);

    public bool ShowPlaceholder => !IsSubmitting && !ShowError && !ShowSuccess;

    public string SuccessText => "Касса привязана к заведению «" + EstablishmentName + "»";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowError))]
    [NotifyPropertyChangedFor(nameof(ShowSuccess))]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder))]
    private bool _isSubmitting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowError))]
    [NotifyPropertyChangedFor(nameof(ShowSuccess))]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSuccess))]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder))]
    [NotifyPropertyChangedFor(nameof(SuccessText))]
    private string? _establishmentName;

    /// <summary>Страны на выбор.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCountry))]
    private IReadOnlyList<ServerInstance> _countries = Array.Empty<ServerInstance>();

    [RelayCommand]
    private void Press(string key)
    {
        // Only a single ASCII digit counts; any other key string is ignored.
        if (key is { Length: 1 } && char.IsAsciiDigit(key[0]))
        {
            Append(key[0]);
        }
    }

    [RelayCommand]
    private void Backspace()
    {
        if (IsSubmitting || _code.Length == 0)
        {
            return;
        }

        ErrorMessage = null;
        _code = _code[..^1];
        SyncCells();
    }

    /// <summary>Вставка кода из буфера обмена.</summary>
    public void Paste(string text)
    {
        if (IsSubmitting || string.IsNullOrEmpty(text))
        {
            return;
        }

        // Non-digits are dropped and the result replaces the current code. "12-34 56 789" gives
        // "123456" and submits; "12a3" gives "123" and waits for more.
        string digits = new(text.Where(char.IsAsciiDigit).Take(CodeLength).ToArray());
        if (digits.Length == 0)
        {
            return;
        }

        ErrorMessage = null;
        _code = digits;
        SyncCells();

        if (_code.Length == CodeLength)
        {
            // SubmitAsync checks the length and IsSubmitting again, so this call is harmless if a
            // submit is already running.
            SubmitCommand.Execute(null);
        }
    }

    private void Append(char digit)
    {
        if (IsSubmitting || _code.Length >= CodeLength)
        {
            return;
        }

        ErrorMessage = null;
        _code += digit;
        SyncCells();

        if (_code.Length == CodeLength)
        {
            SubmitCommand.Execute(null);
        }
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        if (IsSubmitting || _code.Length != CodeLength)
        {
            return;
        }

        // Set before the await, so keys, paste, backspace and country changes are ignored until
        // the server answers.
        IsSubmitting = true;
        ErrorMessage = null;

        try
        {
            DevicePairingSession session = await _pairing.PairAsync(_code);
            EstablishmentName = session.EstablishmentName;
            // Cleared before Paired fires, so handlers already see ShowSuccess as true.
            IsSubmitting = false;
            Paired?.Invoke(this, session);
        }
        catch (Exception ex)
        {
            // Any exception ends up here, and its Message is what the user sees.
            IsSubmitting = false;
            ErrorMessage = DescribeFailure(ex);
            // The code is cleared after the error is set, so the user starts again from the first
            // cell.
            ClearCode();
        }
    }

    /// <summary>Возврат к свежему вводу.</summary>
    public void Reset()
    {
        IsSubmitting = false;
        ErrorMessage = null;
        EstablishmentName = null;
        ClearCode();
    }

    private void ClearCode()
    {
        _code = string.Empty;
        SyncCells();
    }

    /// <summary>Курсор стоит под следующей цифрой; последнюю (шестую) не сдвигает. На сабмите курсор гаснет.</summary>
    partial void OnIsSubmittingChanged(bool value)
    {
        // No cell shows the caret while submitting; SyncCells puts it back when submitting ends.
        foreach (CodeCellViewModel cell in Cells)
        {
            cell.IsCurrent = false;
        }

        if (!value)
        {
            SyncCells();
        }
    }

    private void SyncCells()
    {
        // Length 3 puts the caret on the fourth cell (index 3). Length 6 keeps it on the sixth
        // (index 5), because index 6 does not exist.
        int caret = Math.Min(_code.Length, CodeLength - 1);

        for (int i = 0; i < CodeLength; i++)
        {
            CodeCellViewModel cell = Cells[i];
            cell.Value = i < _code.Length ? _code[i].ToString() : string.Empty;
            cell.IsCurrent = i == caret && !IsSubmitting;
        }
    }
}
