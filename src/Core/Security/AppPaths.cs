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

    /// <summary>
    /// Id заведения как часть имени файла: недопустимые в имени символы (на каждой ОС свои, в том
    /// числе разделители пути) заменяются на «_», так что файл ложится прямо в нужную папку.
    /// </summary>
    public static string SafeName(string id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(id.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
    }
}
