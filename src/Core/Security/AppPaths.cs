namespace EldeVex.Core.Security;

/// <summary>
/// Где касса хранит свои файлы: настройки, ключ устройства, кэш, очередь, журналы.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Папка данных текущего пользователя ОС (на Windows — %LOCALAPPDATA%\EldeVex). Не создаётся
    /// здесь: каждый, кто пишет в неё, создаёт каталог сам.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify),
        "EldeVex");
}
