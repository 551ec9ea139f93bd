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

    /// <summary>Set inside <see cref="RunAsync"/>: the flow is already on the UI thread.</summary>
    private static readonly AsyncLocal<bool> OnUiThread = new();

    /// <summary>
    /// Runs on the UI thread; inside <see cref="RunAsync"/> at once, as the session runs one test at
    /// a time and a second dispatch would wait for the first.
    /// </summary>
    public static void Run(Action action)
    {
        if (OnUiThread.Value) action();
        else Session.Value.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// An async flow on the UI thread, where the program's view models and services run. A test
    /// that drives them runs whole through here (or <see cref="Run"/>): while any test is on the
    /// UI thread, Application.Current is set and UiThread.Post queues their work there, which a
    /// test thread would race.
    /// </summary>
    public static Task RunAsync(Func<Task> action) => Session.Value.Dispatch(async () =>
    {
        OnUiThread.Value = true;
        await action();
        return true;
    }, CancellationToken.None);

    /// <summary>The theme file as the program loads it, by its avares address.</summary>
    public static Styles LoadTheme()
    {
        // The avares address names the assembly; it must be loaded before it can be looked up.
        _ = typeof(EldeVex.DesignSystem.Icon).Assembly;
        return (Styles)AvaloniaXamlLoader.Load(new Uri("avares://EldeVex/DesignSystem/Theme.axaml"));
    }
}
