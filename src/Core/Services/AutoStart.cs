using System.Runtime.Versioning;
using Microsoft.Win32;
using Velopack.Locators;

namespace EldeVex.Core.Services;

/// <summary>
/// Автозапуск кассы при входе в Windows.
///
/// Запись делается в ключ <c>HKCU\…\CurrentVersion\Run</c>.
///
/// Записывается адрес запуска из корня установки Velopack (<c>{RootAppDir}\{имя .exe}</c>),
/// если такой файл есть, иначе — путь к текущему .exe. Вне Windows и вне установки Velopack
/// автозапуск не поддерживается.
/// </summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EldeVex";

    /// <summary>
    /// Адрес запуска для записи автозагрузки. null вне Windows, вне установки Velopack
    /// (портативная сборка, запуск из папки разработки) или при ошибке определения.
    /// </summary>
    private static readonly Lazy<string?> Launcher = new(ResolveLauncher);

    /// <summary>Есть ли куда указать автозапуск.</summary>
    public static bool IsSupported => Launcher.Value is not null;

    /// <summary>
    /// Приводит запись автозагрузки к <paramref name="enabled"/>. Пишет только при расхождении.
    /// </summary>
    public static void Sync(bool enabled)
    {
        if (!OperatingSystem.IsWindows() || Launcher.Value is not { } launcher) return;

        try
        {
            // Quoting keeps a path with spaces as one command, e.g. "C:\Users\A B\EldeVex.exe".
            // Disabling maps to null, which WriteValue treats as delete.
            var expected = enabled ? $"\"{launcher}\"" : null;
            // A missing entry reads as null. Disabling when nothing is registered therefore writes
            // nothing.
            if (ReadValue() == expected) return;

            WriteValue(expected);
            AppLog.Info("autostart", enabled ? $"включён → {launcher}" : "выключен");
        }
        catch (Exception ex)
        {
            // Registry failures are logged and swallowed, so startup never fails over autostart.
            AppLog.Warn("autostart", $"реестр недоступен: {ex.Message}");
        }
    }

    /// <summary>Снимает запись автозагрузки.</summary>
    public static void Remove()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Does not depend on Launcher, so the entry is cleared even outside a Velopack install.
        try { WriteValue(null); }
        catch (Exception) { /* реестр недоступен — пропускаем */ }
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadValue()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        return key?.GetValue(ValueName) as string;
    }

    [SupportedOSPlatform("windows")]
    private static void WriteValue(string? value)
    {
        // CreateSubKey opens the key or creates it when missing.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (value is null)
        {
            // Deleting an absent entry is a no-op.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        key.SetValue(ValueName, value, RegistryValueKind.String);
    }

    /// <summary>
    /// Определяет адрес запуска: файл с именем текущего .exe в корне установки Velopack,
    /// если он существует, иначе текущий .exe. null вне Windows, без установленной версии,
    /// в портативной сборке или при ошибке.
    /// </summary>
    private static string? ResolveLauncher()
    {
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            var locator = VelopackLocator.Current;
            // Portable or unresolved installs give null, which makes IsSupported false and Sync a
            // no-op.
            if (locator.CurrentlyInstalledVersion is null || locator.IsPortable
                || string.IsNullOrEmpty(locator.RootAppDir)) return null;

            var processPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(processPath)) return null;

            // A same-named file in the install root is preferred, so the entry points at the root
            // rather than at the running copy's folder.
            var launcher = Path.Combine(locator.RootAppDir, Path.GetFileName(processPath));
            return File.Exists(launcher) ? launcher : processPath;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
