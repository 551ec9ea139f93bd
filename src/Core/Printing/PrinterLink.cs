using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

public static class PrinterLink
{
    /// <summary>
    /// Caps the connect on its own, and is also added to the overall TCP deadline.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// The drain ends after 300 ms of silence, or after 1.2 s in total even if the printer keeps
    /// sending.
    /// </summary>
    private static readonly TimeSpan DrainChunk = TimeSpan.FromMilliseconds(300);

    private static readonly TimeSpan DrainMax = TimeSpan.FromMilliseconds(1200);

    // Pause after flushing a serial write, so the port is not closed while the
    // driver may still be passing the bytes on.
    private static readonly TimeSpan BufferDrain = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Time a receipt may take to reach the printer: 15 s, plus a little more
    /// for every four bytes of the job.
    /// </summary>
    internal static TimeSpan WriteBudget(int bytes) => TimeSpan.FromMilliseconds(15_000 + bytes / 4);

    /// <summary>
    /// A serial head prints no faster than the link it arrives on. A 58 mm
    /// slip clears USB in milliseconds but still needs seconds at 115200 bps,
    /// so the worst case is the floor of the budget and larger receipts earn
    /// their own time instead of tripping a fixed one.
    /// </summary>
    internal static TimeSpan SerialBudget(int bytes) =>
        TimeSpan.FromMilliseconds(15_000 + bytes * 1.2);

    /// <summary>
    /// Not async, so an empty host throws from the call itself, while TCP failures arrive through
    /// the returned task.
    /// </summary>
    public static Task SendAsync(byte[] data, PrinterProfile profile, CancellationToken ct = default)
    {
        var host = profile.Host.Trim();
        if (host.Length == 0)
            throw new PrintException("Не указан адрес принтера");

        // Any transport other than Usb or Serial goes over TCP, and profile.Port is read only
        // there. AddressKey is the key BlockingSends uses to keep one job at a time per printer.
        return profile.Transport switch
        {
            // Blocking sends run on the thread pool, bounded by their budget.
            PrinterTransport.Usb => Blocking.RunAsync(
                profile.AddressKey, data, () => SendToSpooler(data, host), WriteBudget(data.Length), $"Принтер «{host}»", ct),
            PrinterTransport.Serial => Blocking.RunAsync(
                profile.AddressKey, data, () => SendToSerial(data, host), SerialBudget(data.Length), $"Порт {host}", ct),
            _ => SendTcpAsync(data, host, profile.Port, ct),
        };
    }

    private static async Task SendTcpAsync(byte[] data, string host, int port, CancellationToken ct)
    {
        // Zero, negative values and anything above 65535 are refused before a socket is opened.
        if (port is <= 0 or > 65535)
            throw new PrintException($"Неверный порт принтера: {port}");

        using var tcp = new TcpClient { NoDelay = true };
        // For a 4000-byte job this is 4 s + (15 000 + 1000) ms = 20 s, covering connect, write and
        // drain together.
        var budget = ConnectTimeout + WriteBudget(data.Length);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(budget);

        try
        {
            // Linked to the overall deadline, so the caller's token or the whole budget also stops
            // the connect.
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token))
            {
                // A printer that black-holes packets (wrong subnet, dead Wi-Fi
                // client) would otherwise hang here for the OS's ~21 s default.
                connect.CancelAfter(ConnectTimeout);
                try
                {
                    await tcp.ConnectAsync(host, port, connect.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The filter lets the caller's own cancellation pass through as
                    // OperationCanceledException. Only the timeout becomes a PrintException, which
                    // the outer catches leave alone.
                    throw new PrintException($"Принтер {host}:{port} не отвечает");
                }
            }

            var stream = tcp.GetStream();
            // Write and flush share the remaining overall deadline; they do not get a fresh one.
            await stream.WriteAsync(data, deadline.Token);
            await stream.FlushAsync(deadline.Token);

            // Half-close and let the printer take in the whole job before the
            // socket is closed.
            await FinishAsync(tcp.Client);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The (int) cast truncates, so a 20.9 s budget reads as 20 s.
            throw new PrintException($"Принтер {host}:{port} не принял данные за {(int)budget.TotalSeconds} с");
        }
        catch (SocketException e)
        {
            throw new PrintException(Friendly(e, host, port));
        }
        catch (IOException e)
        {
            throw new PrintException($"Принтер {host} оборвал передачу: {e.Message}");
        }
    }

    /// <summary>
    /// Half-closes and reads until the printer hangs up, stays silent for one
    /// chunk, or <see cref="DrainMax"/> runs out, so the connection is not torn
    /// down while the printer is still reading the job.
    /// </summary>
    private static async Task FinishAsync(Socket socket)
    {
        try
        {
            // Sends FIN so the printer sees the end of the job while the socket stays readable.
            socket.Shutdown(SocketShutdown.Send);
        }
        catch (SocketException)
        {
            // The peer is already gone; there is nothing left to give to it.
            return;
        }

        var buffer = new byte[256];
        var until = Environment.TickCount64 + (long)DrainMax.TotalMilliseconds;
        try
        {
            while (Environment.TickCount64 < until)
            {
                // Each receive waits at most one chunk. The total is checked only between
                // receives, so the drain can run one chunk past DrainMax, up to about 1.5 s.
                using var chunk = new CancellationTokenSource(DrainChunk);
                int read;
                try
                {
                    read = await socket.ReceiveAsync(buffer, SocketFlags.None, chunk.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Zero bytes means the printer closed its side. Anything it sent is discarded.
                if (read <= 0)
                    return;
            }
        }
        catch (SocketException)
        {
            // A reset after the job was sent changes nothing for the job.
        }
    }

    private static string Friendly(SocketException ex, string host, int port) =>
        ex.SocketErrorCode switch
        {
            SocketError.ConnectionRefused =>
                $"Принтер {host} отклонил подключение на порт {port}. Проверьте, что порт RAW/ESC-POS — обычно 9100.",
            SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.HostNotFound =>
                $"Принтер {host} не найден в сети. Проверьте, что касса и принтер в одной подсети.",
            SocketError.TimedOut =>
                $"Принтер {host}:{port} не отвечает",
            _ => $"Не удалось подключиться к {host}:{port} — {ex.Message}",
        };

    private static void SendToSpooler(byte[] data, string printerName)
    {
        // winspool.drv exists only on Windows, so the P/Invoke calls below must not be reached
        // elsewhere.
        if (!OperatingSystem.IsWindows())
            throw new PrintException("USB-печать доступна только в Windows");

        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            throw new PrintException($"Принтер «{printerName}» не найден в Windows. Проверьте имя в «Устройства и принтеры».");

        try
        {
            // RAW means the spooler hands the bytes through untouched; "RAW" is the
            // only data type that leaves ESC/POS command sequences intact.
            var doc = new DocInfo1 { DocName = "Galvitec Касса — чек", DataType = "RAW" };
            // Level 1 tells the spooler to read DocInfo1 in the layout below. A return of 0 means
            // the job was refused.
            if (StartDocPrinter(printer, 1, ref doc) == 0)
                throw new PrintException($"Очередь печати отклонила задание для «{printerName}»");

            try
            {
                if (!StartPagePrinter(printer))
                    throw new PrintException($"Очередь печати отклонила страницу для «{printerName}»");

                // WritePrinter takes a raw pointer, so the bytes are copied to unmanaged memory,
                // which is freed in finally.
                var buffer = Marshal.AllocHGlobal(data.Length);
                try
                {
                    Marshal.Copy(data, 0, buffer, data.Length);
                    // A short write counts as a failure even when the call itself succeeds.
                    if (!WritePrinter(printer, buffer, data.Length, out var written) || written != data.Length)
                        throw new PrintException($"Принтер «{printerName}» принял не весь чек");
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                    // Page, document and handle are ended in reverse order of opening, each in its
                    // own finally, so a failed write still closes the job. Their return values are
                    // ignored.
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    private static void SendToSerial(byte[] data, string port)
    {
        if (!OperatingSystem.IsWindows())
            throw new PrintException("Печать через COM-порт доступна только в Windows");

        // Any port above COM9 must be opened through its device path.
        var path = port.StartsWith(@"\\.\", StringComparison.Ordinal) ? port : @"\\.\" + port.Trim();

        // "COM12" opens as \\.\COM12, while a name already starting with \\.\ is used as is.
        try
        {
            // FileShare.None takes the port exclusively, so a port held elsewhere fails with
            // UnauthorizedAccessException. A buffer size of 1 leaves nothing held back in
            // FileStream.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 1, false);
            stream.Write(data, 0, data.Length);
            stream.Flush();

            // Flushing hands the bytes to the driver; give it a moment before
            // the port is closed.
            Thread.Sleep(BufferDrain);
        }
        catch (FileNotFoundException)
        {
            throw new PrintException($"Порт {port} не найден. Проверьте номер в Диспетчере устройств.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new PrintException($"Порт {port} занят другой программой");
        }
        catch (IOException e)
        {
            throw new PrintException($"Порт {port} не принял данные: {e.Message}");
        }
    }

    // One gate for all blocking sends, keyed per printer.
    private static readonly BlockingSends Blocking = new();

    /// <summary>
    /// Field order and Unicode strings follow the spooler's DOC_INFO_1. OutputFile stays null, so
    /// the job goes to the printer rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);
}
