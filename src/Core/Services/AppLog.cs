using System.Globalization;
using System.Text;
using EldeVex.Core.Security;

namespace EldeVex.Core.Services;

/// <summary>
/// Журнал кассы: последние <see cref="Capacity"/> строк в памяти (их считает, копирует и
/// выгружает экран настроек) и файл в папке данных. Пишется с любого потока; на диск строки
/// уходят пачкой раз в секунду и по <see cref="Flush"/>.
/// </summary>
public static class AppLog
{
    private const int Capacity = 1000;
    private const long MaxFileBytes = 5 * 1024 * 1024;

    private static readonly Lock Gate = new();
    private static readonly Queue<string> Lines = new();
    private static readonly StringBuilder Unwritten = new();
    private static readonly Timer Writer = new(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    private static bool _writerArmed;

    /// <summary>Файл журнала; старый, выросший больше 5 МБ, переименовывается в «.old».</summary>
    public static string FilePath { get; } = Path.Combine(AppPaths.DataDirectory, "logs", "eldevex.log");

    /// <summary>Подробный режим: только в нём пишутся строки <see cref="Debug"/>.</summary>
    public static bool Verbose { get; set; }

    /// <summary>Строк в памяти.</summary>
    public static int Count
    {
        get { lock (Gate) return Lines.Count; }
    }

    /// <summary>Добавилась строка или журнал очищен. Поднимается не на UI-потоке.</summary>
    public static event Action? Changed;

    public static void Info(string tag, string message) => Append("INFO", tag, message);
    public static void Warn(string tag, string message) => Append("WARN", tag, message);
    public static void Error(string tag, string message) => Append("ERROR", tag, message);

    public static void Debug(string tag, string message)
    {
        if (Verbose) Append("DEBUG", tag, message);
    }

    /// <summary>Заголовок и все строки из памяти — текст для поддержки.</summary>
    public static string Export(string header)
    {
        var text = new StringBuilder(header);
        if (header.Length > 0 && !header.EndsWith('\n')) text.AppendLine();
        lock (Gate)
        {
            foreach (var line in Lines) text.AppendLine(line);
        }
        return text.ToString();
    }

    /// <summary>Стирает строки в памяти, ещё не записанные строки и файл журнала.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            Lines.Clear();
            Unwritten.Clear();
            try { File.Delete(FilePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Changed?.Invoke();
    }

    /// <summary>Дописывает накопленные строки в файл. Ошибки диска журнал не роняют.</summary>
    public static void Flush()
    {
        lock (Gate)
        {
            _writerArmed = false;
            if (Unwritten.Length == 0) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var file = new FileInfo(FilePath);
                if (file.Exists && file.Length > MaxFileBytes)
                    File.Move(FilePath, FilePath + ".old", overwrite: true);
                File.AppendAllText(FilePath, Unwritten.ToString());
                Unwritten.Clear();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The lines stay in Unwritten and go out with the next flush.
            }
        }
    }

    private static void Append(string level, string tag, string message)
    {
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} [{tag}] {message}");
        lock (Gate)
        {
            Lines.Enqueue(line);
            while (Lines.Count > Capacity) Lines.Dequeue();
            Unwritten.AppendLine(line);
            if (!_writerArmed)
            {
                _writerArmed = true;
                Writer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
            }
        }
        Changed?.Invoke();
    }
}
