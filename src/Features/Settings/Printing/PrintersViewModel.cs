using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Printing;

namespace EldeVex.Features.Settings.Printing;

/// <summary>
/// Раздел «Принтеры»: список принтеров кассы, редактор одного принтера и поиск в сети
/// поверх настроек. Удаление — из редактора, с подтверждением.
/// </summary>
public sealed partial class PrintersViewModel : ObservableObject
{
    private static readonly TimeSpan ToastLifetime = TimeSpan.FromSeconds(4);

    private readonly PrintService _print;
    private readonly PrinterSectionSource _sections;
    /// <summary>
    /// Every toast increments this. A delayed hide clears the toast only if no newer toast has been
    /// shown since.
    /// </summary>
    private int _toastToken;

    public PrintersViewModel(PrintService print, PrinterSectionSource sections)
    {
        _print = print;
        _sections = sections;
        Reload();
    }

    public ObservableCollection<PrinterProfile> Printers { get; } = new();

    public bool HasPrinters => Printers.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Overlay), nameof(HasOverlay))]
    private PrinterEditorViewModel? _editor;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Overlay), nameof(HasOverlay))]
    private PrinterDiscoveryViewModel? _discovery;

    /// <summary>Что открыто поверх настроек: редактор или поиск.</summary>
    public object? Overlay => (object?)Editor ?? Discovery;

    public bool HasOverlay => Overlay is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasToast))]
    private string? _toast;

    [ObservableProperty] private bool _toastIsError;

    public bool HasToast => Toast is not null;

    [RelayCommand]
    private void Add() => Open(new PrinterProfile());

    [RelayCommand]
    private void Edit(PrinterProfile profile) => Open(profile);

    [RelayCommand]
    private Task DiscoverAsync()
    {
        // Closing first releases any earlier search and drops the editor, so only one overlay is
        // ever set.
        CloseOverlays();
        var discovery = new PrinterDiscoveryViewModel(Pick, CloseOverlays);
        Discovery = discovery;
        return discovery.ActivateAsync();
    }

    /// <summary>Найденный принтер сразу попадает в справочник и открывается в редакторе.</summary>
    private void Pick(DiscoveredPrinter found)
    {
        var profile = new PrinterProfile
        {
            Name = found.Name,
            Host = found.Host,
            Transport = found.Transport,
            // ESC/POS печатает в 9100; 631 — это IPP.
            Port = 9100,
        };
        // The profile is stored and the list is reloaded before the editor opens, so the new
        // printer is already listed.
        _print.Printers.Upsert(profile);
        Reload();
        Open(profile);
    }

    private void Open(PrinterProfile profile)
    {
        // Open closes the search too, so Overlay never holds both an editor and a search.
        CloseOverlays();
        Editor = new PrinterEditorViewModel(profile, _print, _sections, Reload, ShowToast, CloseOverlays, Delete);
    }

    private void Delete(string id)
    {
        _print.Printers.Remove(id);
        // The editor that asked for the deletion is dropped before the list is rebuilt without the
        // profile.
        CloseOverlays();
        Reload();
    }

    /// <summary>Закрывает редактор и поиск (уход со страницы настроек).</summary>
    public void CloseOverlays()
    {
        // Release the search before dropping the reference, while it can still be reached.
        Discovery?.Release();
        Discovery = null;
        Editor = null;
    }

    public void Release() => CloseOverlays();

    private void Reload()
    {
        Printers.Clear();
        foreach (var profile in _print.Printers.Profiles) Printers.Add(profile);
        // HasPrinters is computed, so it has to be raised by hand after the rebuild.
        OnPropertyChanged(nameof(HasPrinters));
    }

    private async void ShowToast(PrintOutcome outcome, string text)
    {
        // Example: a toast at 0 s and another at 2 s. The first delay ends at 4 s with a stale
        // token and does nothing, so the second toast stays until 6 s.
        var token = ++_toastToken;
        ToastIsError = !outcome.Ok;
        // On failure the outcome's own message is shown instead of the caller's text.
        Toast = outcome.Ok ? text : outcome.Message;
        await Task.Delay(ToastLifetime);
        if (token == _toastToken) Toast = null;
    }
}
