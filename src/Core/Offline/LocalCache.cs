/*
 * Keeps on-disk JSON snapshots by name so the app can work while the API is unreachable. Writes
 * and deletes are queued. Schedule stores only the latest value per name and starts at most one
 * background worker per name. Drain keeps taking the newest pending value and writing or deleting
 * the file until none is left, so rapid repeated writes collapse into the last one and keep their
 * order. FlushAsync waits for the workers to finish. Prune and ClearAsync remove old or all files
 * while keeping queued names and, for Prune, the snapshots needed at startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EldeVex.Core.Security;
using EldeVex.Core.Services;

namespace EldeVex.Core.Offline;

/// <summary>
/// Снимки данных на диске для работы, когда API недостижим. Каждый снимок —
/// отдельным файлом, а файловые операции идут одной фоновой работой записи на имя.
/// </summary>
public sealed class LocalCache
{
    private static readonly JsonSerializerOptions Options =
        Serialization.AppJsonContext.CreateOptions();

    /// <summary>
    /// A sentinel compared by reference. When it is the pending value, Drain deletes the file
    /// instead of serializing it.
    /// </summary>
    private static readonly object DeleteMarker = new();

    /// <summary>
    /// Names that Prune never removes by age. Their .tmp leftovers are still removed.
    /// </summary>
    private static readonly HashSet<string> StartupSnapshots = new(StringComparer.Ordinal)
    {
        "menu", "tables", "orders", "shift", "table-drafts", "payment-settings", "payment-settings-acquiring",
    };

    private readonly string _directory;

    /// <summary>Последнее значение на имя; повторные записи одного имени идут подряд.</summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Pending value per name, with newer values replacing older ones. The entry is removed when a
    /// worker takes it.
    /// </summary>
    private readonly Dictionary<string, object?> _latest = new(StringComparer.Ordinal);
    /// <summary>
    /// The running worker per name. It is present exactly while Drain for that name has not yet
    /// seen an empty queue.
    /// </summary>
    private readonly Dictionary<string, Task> _workers = new(StringComparer.Ordinal);

    public LocalCache(string? directory = null)
    {
        _directory = directory ?? Path.Combine(AppPaths.DataDirectory, "cache");
        Directory.CreateDirectory(_directory);
    }

    /// <summary>Каталог кэша заведения; недопустимые в имени файла символы заменяются на «_».</summary>
    public static string DirectoryFor(string establishmentId)
    {
        return Path.Combine(AppPaths.DataDirectory, "cache", AppPaths.SafeName(establishmentId));
    }

    public string Root => _directory;

    public T? Read<T>(string name) where T : class
    {
        string path = PathOf(name);
        try
        {
            if (!File.Exists(path)) return null;
            using FileStream stream = File.OpenRead(path);
            // Reads only the file, so a value still waiting in the queue is not seen yet. A
            // corrupt or unreadable file is logged and returned as null, the same as a missing
            // one.
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception ex)
        {
            AppLog.Warn("cache", name + ": не прочитался — " + ex.Message);
            return null;
        }
    }

    /// <summary>Когда снимок записан — кассир офлайн видит, с какого времени эти данные.</summary>
    public DateTimeOffset? WrittenAt(string name)
    {
        string path = PathOf(name);
        // This is the local file time. Its conversion to DateTimeOffset uses the local offset.
        return File.Exists(path) ? File.GetLastWriteTime(path) : null;
    }

    public bool Exists(string name) => File.Exists(PathOf(name));

    /// <summary>Не ждёт диска: запись ставится в очередь.</summary>
    public void Write<T>(string name, T value) where T : class => Schedule(name, value);

    /// <summary>Удаление — через ту же очередь: запоздавшая запись снимка не вправе воскресить его.</summary>
    public void Delete(string name) => Schedule(name, DeleteMarker);

    /// <summary>Дожидается всех поставленных в очередь записей и удалений.</summary>
    public async Task FlushAsync()
    {
        while (true)
        {
            Task[] pending;
            lock (_gate)
            {
                // The loop repeats because workers may start while the previous batch is awaited.
                // It ends only once a check finds none.
                if (_workers.Count == 0) break;
                pending = _workers.Values.ToArray();
            }
            try
            {
                // Workers handle their own I/O errors. Any other fault is ignored here so that
                // flushing always completes.
                await Task.WhenAll(pending);
            }
            catch
            {
            }
        }
    }

    private void Schedule(string name, object value)
    {
        lock (_gate)
        {
            // If a worker already exists for this name, it will pick the new value on its next
            // pass, so none is started.
            _latest[name] = value;
            if (!_workers.ContainsKey(name))
                _workers[name] = Task.Run(() => Drain(name));
        }
    }

    private void Drain(string name)
    {
        string path = PathOf(name);
        while (true)
        {
            object? value;
            lock (_gate)
            {
                // The empty check and the removal of the worker happen under the same lock. That
                // way a Schedule racing with the exit always starts a fresh worker.
                if (!_latest.Remove(name, out value))
                {
                    _workers.Remove(name);
                    return;
                }
            }
            // Disk I/O runs outside the lock, so new values can be queued while a file is being
            // written.
            if (value == DeleteMarker) DeleteFile(path);
            else WriteFile(path, value!);
        }
    }

    /// <summary>Удаляет файлы старше <paramref name="maxAge"/>, кроме снимков, нужных при старте,
    /// и тех, что ещё стоят в очереди.</summary>
    public int Prune(TimeSpan maxAge)
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(_directory)) return 0;
            DateTime cutoff = DateTime.UtcNow - maxAge;
            foreach (string file in Directory.EnumerateFiles(_directory))
            {
                string fileName = Path.GetFileName(file);
                bool temporary = fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
                // For example, "orders.json.tmp" becomes "orders.json", then "orders". A plain
                // "menu.json" becomes "menu".
                string key = Path.GetFileNameWithoutExtension(
                    temporary ? Path.GetFileNameWithoutExtension(fileName) : fileName);
                if (temporary || !StartupSnapshots.Contains(key))
                {
                    bool queued;
                    lock (_gate)
                    {
                        // Skipped while queued, so that Prune does not delete a file or its temp
                        // copy that a worker is about to replace.
                        queued = _latest.ContainsKey(key) || _workers.ContainsKey(key);
                    }
                    if (queued) continue;
                    try
                    {
                        // Both sides are UTC. Files written at or after the cutoff are kept.
                        if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                        File.Delete(file);
                        removed++;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("cache", fileName + ": не удалился при очистке — " + ex.Message);
                    }
                }
            }
            if (removed > 0) AppLog.Info("cache", $"удалено устаревших файлов: {removed}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("cache", "очистка не удалась — " + ex.Message);
        }
        return removed;
    }

    public async Task ClearAsync()
    {
        await FlushAsync();
        try
        {
            // Only *.json files are deleted here, after the flush so that no pending write
            // recreates one afterward.
            foreach (string file in Directory.EnumerateFiles(_directory, "*.json"))
                File.Delete(file);
        }
        catch (Exception ex)
        {
            AppLog.Warn("cache", "не очистился — " + ex.Message);
        }
    }

    /// <summary>Пишет файл через временный файл с заменой переименованием.</summary>
    private static void WriteFile(string path, object value)
    {
        string temp = path + ".tmp";
        try
        {
            using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                JsonSerializer.Serialize(stream, value, Options);
                // Flushed to disk before the rename. Readers then see either the old complete file
                // or the new one, never a partial write.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLog.Warn("cache", Path.GetFileName(path) + ": не записался — " + ex.Message);
            // On failure the temp file is removed and the previous snapshot stays in place.
            try { File.Delete(temp); } catch { }
        }
    }

    private static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { AppLog.Warn("cache", Path.GetFileName(path) + ": не удалился — " + ex.Message); }
    }

    private string PathOf(string name) => Path.Combine(_directory, name + ".json");
}
