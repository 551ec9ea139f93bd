using System.Text.Encodings.Web;
using System.Text.Json;
using EldeVex.Core.Offline;
using EldeVex.Core.Security;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

/// <summary>
/// Справочник принтеров кассы. Читается при создании; правки из настроек сохраняются
/// на диск с короткой задержкой, <see cref="Flush"/> — сразу.
/// </summary>
public sealed class PrinterProfileStore
{
    private static readonly JsonSerializerOptions FileOptions =
        AppJsonContext.CreateOptions(true, JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

    /// <summary>Правки редактора идут на каждое нажатие клавиши — на диск уходит последняя.</summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(400);

    private readonly string? _path;
    private readonly Lock _gate = new();
    private readonly DelayedSave _save;

    /// <summary>Список заменяется целиком, так что печать с другого потока обходит целый снимок.</summary>
    private volatile IReadOnlyList<PrinterProfile> _profiles = [];

    /// <summary>Принтеры этой кассы: printers.json в папке данных.</summary>
    public PrinterProfileStore() : this(Path.Combine(AppPaths.DataDirectory, "printers.json")) { }

    /// <param name="path">Файл справочника; null — только в памяти.</param>
    public PrinterProfileStore(string? path)
    {
        _path = path;
        _save = new DelayedSave(SaveDelay, Save);
        Load();
    }

    public IReadOnlyList<PrinterProfile> Profiles => _profiles;

    public PrinterProfile? Find(string id) =>
        _profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    /// <summary>Заменяет принтер с тем же Id или добавляет новый в конец.</summary>
    public void Upsert(PrinterProfile profile)
    {
        lock (_gate)
        {
            var list = _profiles.ToList();
            var at = list.FindIndex(p => string.Equals(p.Id, profile.Id, StringComparison.Ordinal));
            if (at >= 0) list[at] = profile;
            else list.Add(profile);
            _profiles = list;
        }
        ScheduleSave();
    }

    /// <summary>Убирает принтер из справочника; неизвестный Id ничего не меняет.</summary>
    public void Remove(string id)
    {
        lock (_gate)
        {
            if (Find(id) is null) return;
            _profiles = _profiles.Where(p => !string.Equals(p.Id, id, StringComparison.Ordinal)).ToList();
        }
        ScheduleSave();
    }

    /// <summary>
    /// Разделы меню переименованы: старое имя (без регистра и пробелов по краям) у
    /// принтеров заменяется новым, повторы схлопываются.
    /// </summary>
    public void RenameSections(IReadOnlyDictionary<string, string> renames)
    {
        if (renames.Count == 0) return;
        var changed = false;
        lock (_gate)
        {
            var list = new List<PrinterProfile>(_profiles.Count);
            foreach (var profile in _profiles)
            {
                var names = Renamed(profile.SectionNames, renames);
                if (names.SequenceEqual(profile.SectionNames, StringComparer.Ordinal))
                {
                    list.Add(profile);
                    continue;
                }
                var copy = profile.Clone();
                copy.SectionNames = names;
                list.Add(copy);
                changed = true;
            }
            if (changed) _profiles = list;
        }
        if (changed)
        {
            AppLog.Info("printer", $"разделы принтеров переименованы: {renames.Count}");
            ScheduleSave();
        }
    }

    /// <summary>Имена разделов после переименования: старое имя (без регистра и пробелов по краям) заменяется новым, повторы схлопываются.</summary>
    public static List<string> Renamed(IReadOnlyList<string> names, IReadOnlyDictionary<string, string> renames)
    {
        var result = new List<string>(names.Count);
        foreach (var name in names)
        {
            var renamed = renames.FirstOrDefault(r =>
                string.Equals(r.Key.Trim(), name.Trim(), StringComparison.CurrentCultureIgnoreCase)).Value ?? name;
            if (!result.Any(n => string.Equals(n.Trim(), renamed.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                result.Add(renamed);
        }
        return result;
    }

    /// <summary>Записать справочник сейчас, на вызывающем потоке. На выходе из программы.</summary>
    public void Flush() => _save.Flush();

    private void ScheduleSave()
    {
        if (_path is not null) _save.Schedule();
    }

    private void Load()
    {
        if (_path is null || !File.Exists(_path)) return;
        try
        {
            var file = JsonSerializer.Deserialize<PrintersFile>(File.ReadAllText(_path), FileOptions);
            _profiles = file?.Printers.Where(p => p is not null).ToList() ?? [];
        }
        catch (Exception ex)
        {
            // Испорченный файл не мешает запуску: принтеры придётся завести заново, а
            // сам файл остаётся на диске до первой правки.
            AppLog.Warn("printer", "справочник принтеров не прочитан: " + ex.Message);
        }
    }

    private void Save()
    {
        if (_path is null) return;
        try
        {
            var file = new PrintersFile { Printers = [.. _profiles] };
            SafeFile.WriteAllText(_path, JsonSerializer.Serialize(file, FileOptions));
        }
        catch (Exception ex)
        {
            AppLog.Warn("printer", "справочник принтеров не сохранился: " + ex.Message);
        }
    }
}
