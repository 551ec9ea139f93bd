using Avalonia;
using EldeVex.Core.Services;
using Velopack;

namespace EldeVex;

/// <summary>Точка входа: установщик обновлений, страж сбоев, затем окно кассы.</summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack runs its install and update hooks first and may exit the process here.
        VelopackApp.Build().Run();
        CrashGuard.Install(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont();
}
