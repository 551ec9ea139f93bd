using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace EldeVex.Tests.DesignSystem;

/// <summary>
/// One headless Avalonia session for the UI tests, with the app's look: FluentTheme and
/// DesignSystem/Theme.axaml (as App.axaml will include them).
/// </summary>
internal static class UiSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(ThemedApp)));

    public static void Run(Action action) => Session.Value.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>An async test body on the UI thread; the dispatcher runs until it ends.</summary>
    public static void Run(Func<Task> action) =>
        Session.Value.Dispatch(async () => { await action(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Waits on the UI thread (its posts and timers keep running) until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > seconds * 1000) throw new TimeoutException("the condition did not come true");
            await Task.Delay(20);
        }
    }

    /// <summary>The theme file as the program loads it, by its avares address.</summary>
    public static Styles LoadTheme()
    {
        // The avares address names the assembly; it must be loaded before it can be looked up.
        _ = typeof(EldeVex.DesignSystem.Icon).Assembly;
        return (Styles)AvaloniaXamlLoader.Load(new Uri("avares://EldeVex/DesignSystem/Theme.axaml"));
    }

    public sealed class ThemedApp : Application
    {
        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
            Styles.Add(LoadTheme());
        }
    }
}
