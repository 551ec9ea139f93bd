using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Models;
using EldeVex.Core.Services;
using EldeVex.Features.Auth;

namespace EldeVex.Features.Shell;

public sealed partial class RootViewModel : ObservableObject
{
    private static readonly TimeSpan PairedRevealDelay = TimeSpan.FromMilliseconds(900);

    private readonly AuthStore _auth;
    private readonly PairingViewModel _pairing;
    private readonly Func<ShellViewModel> _shellFactory;
    private readonly AppSettings? _settings;
    private readonly Func<object>? _displayFactory;

    [ObservableProperty]
    private object _content = null!;

    /// <summary>Drugi monitor stanowiska. Puste, gdy ordynacja nie ma drugiego monitora - wtedy nadal wszystko rozgrywa się na głównym oknie.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDisplay))]
    private object? _display;

    public bool HasDisplay => Display is not null;

    partial void OnContentChanged(object value) => SyncDisplay();

    // Drugi monitor istnieje tylko razem z widokiem gościa i tylko gdy personel go naprawdę zna. Jedno miejsce zamiast sprawdzania w każdym przejściu ekranów.
    private void SyncDisplay()
    {
        // The pairing screen never gets a guest display: a display needs a factory, Display mode,
        // and the shell as content.
        bool want = _displayFactory is not null && _settings?.CustomerDisplayMode == CustomerDisplayMode.Display && Content is ShellViewModel;
        // If the wanted state already holds, nothing happens, so repeated syncs never rebuild an
        // existing display.
        if (want == HasDisplay) return;

        object? old = Display;
        // The replacement is published before the old display is disposed, so the property never
        // points at a disposed display.
        Display = want ? _displayFactory!() : null;
        (old as IDisposable)?.Dispose();
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSettings.CustomerDisplayMode))
            UiThread.Post(SyncDisplay);
    }

    public RootViewModel(AuthStore auth, PairingViewModel pairing, Func<ShellViewModel> shellFactory)
        : this(auth, pairing, shellFactory, null, null) { }

    public RootViewModel(AuthStore auth, PairingViewModel pairing, Func<ShellViewModel> shellFactory,
        AppSettings? settings, Func<object>? displayFactory)
    {
        _auth = auth;
        _pairing = pairing;
        _shellFactory = shellFactory;
        _settings = settings;
        _displayFactory = displayFactory;

        _pairing.Paired += OnPaired;
        _auth.PropertyChanged += OnAuthChanged;
        // Without both a settings object and a factory, SyncDisplay can never want a display, so
        // settings changes are not watched.
        if (_settings is not null && _displayFactory is not null)
            _settings.PropertyChanged += OnSettingsChanged;

        // Setting the field directly skips OnContentChanged, so the display is synced explicitly
        // below.
        _content = auth.IsPaired ? CreateShell() : pairing;
        SyncDisplay();
    }

    private ShellViewModel CreateShell()
    {
        ShellViewModel shell = _shellFactory();
        shell.InitializeAsync();
        return shell;
    }

    private void OnPaired(object? sender, DevicePairingSession session)
    {
        _ = RevealShellAsync();
    }

    private async Task RevealShellAsync()
    {
        // Ekran parowania ma chwilę na pokazanie sukcesu, zanim zastąpi go główny ekran.
        await Task.Delay(PairedRevealDelay);

        // W międzyczasie parowanie mogło zostać cofnięte.
        if (!_auth.IsPaired) return;

        Content = CreateShell();
    }

    private void OnAuthChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Utrata parowania wraca do ekranu parowania, który zaczyna od zera, a nie z pozostałościami poprzedniej pary.
        if (e.PropertyName != nameof(AuthStore.IsPaired) || _auth.IsPaired) return;
        _pairing.Reset();
        // Content switches first and the old screen is disposed afterwards, the same order as for
        // the display.
        object old = Content;
        Content = _pairing;
        (old as IDisposable)?.Dispose();
    }
}
