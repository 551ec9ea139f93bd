/*
 * Keeps named string secrets in a dictionary that is loaded once from a JSON file (secrets.json in
 * the data folder unless a path is given). The whole file is rewritten after every Write. All
 * access goes through one lock, and Write saves while still holding it, so two writers cannot
 * interleave file contents. An unreadable file yields an empty dictionary. A failed save is
 * logged, not thrown, so memory stays ahead of disk until the next successful write.
 */
using System.Text.Json;
using EldeVex.Core.Offline;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Security;

/// <summary>
/// Ключ устройства и идентификаторы привязки (см. <see cref="AuthStore"/>): словарь
/// «имя → значение» в одном файле папки данных. Каждое изменение переписывает файл целиком.
/// </summary>
public sealed class SecretStore
{
    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, string> _values;

    public SecretStore(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.DataDirectory, "secrets.json");
        _values = Load(_path);
    }

    public string? Read(string key)
    {
        lock (_gate) return _values.GetValueOrDefault(key);
    }

    /// <summary>Null or empty removes the key, so a cleared value is not kept as "".</summary>
    public void Write(string key, string? value)
    {
        lock (_gate)
        {
            // Example: Write("k", "") after Write("k", "v") drops k, so a later Read("k") returns
            // null rather than an empty string.
            if (string.IsNullOrEmpty(value)) _values.Remove(key);
            else _values[key] = value;
            Save();
        }
    }

    /// <summary>Забывает всё и удаляет файл.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _values.Clear();
            // Memory is cleared even if the deletion fails; the old file then survives and is
            // loaded again on the next start.
            try { File.Delete(_path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("secrets", "файл ключей не удалён: " + ex.Message);
            }
        }
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.SecretsFile)
                    ?? new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("secrets", "файл ключей не прочитан: " + ex.Message);
        }
        return new Dictionary<string, string>();
    }

    private void Save()
    {
        try
        {
            SafeFile.WriteAllText(_path, JsonSerializer.Serialize(_values, AppJsonContext.Default.SecretsFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("secrets", "файл ключей не записан: " + ex.Message);
        }
    }
}
