using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace EldeVex.Tests.DesignSystem;

/// <summary>
/// One headless Avalonia session for the UI tests, on the program's own App: its App.axaml gives
/// the look (FluentTheme and DesignSystem/Theme.axaml). Each Run gets a fresh App.
/// </summary>
internal static class UiSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(App)));

    public static void Run(Action action) => Session.Value.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>An async flow on the UI thread, where the program's view models and services run.</summary>
    public static Task RunAsync(Func<Task> action) => Session.Value.Dispatch(async () => { await action(); return true; }, CancellationToken.None);

    /// <summary>The theme file as the program loads it, by its avares address.</summary>
    public static Styles LoadTheme()
    {
        // The avares address names the assembly; it must be loaded before it can be looked up.
        _ = typeof(EldeVex.DesignSystem.Icon).Assembly;
        return (Styles)AvaloniaXamlLoader.Load(new Uri("avares://EldeVex/DesignSystem/Theme.axaml"));
    }
}
