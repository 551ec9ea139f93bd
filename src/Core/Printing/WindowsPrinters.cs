/*
 * Lists installed Windows print queue names by calling the spooler's EnumPrintersW through
 * P/Invoke at information level 4. Installed returns an empty sequence on other systems. It also
 * returns an empty sequence when enumeration throws, logging a warning first, so callers never get
 * an exception. Enumerate uses a size-then-fill pair of calls over unmanaged memory. It copies the
 * names into a managed list before the buffer is freed.
 */
using System.Runtime.InteropServices;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

/// <summary>
/// Принтеры, установленные в Windows (свои и подключённые по сети): в них касса печатает
/// RAW-заданием через очередь. На других системах таких нет.
/// </summary>
public static class WindowsPrinters
{
    private const uint PrinterEnumLocal = 0x00000002;
    private const uint PrinterEnumConnections = 0x00000004;

    /// <summary>Имена очередей печати, как в «Устройства и принтеры».</summary>
    public static IEnumerable<string> Installed()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            return Enumerate();
        }
        catch (Exception ex)
        {
            AppLog.Warn("printer", "список принтеров Windows не получен: " + ex.Message);
            return [];
        }
    }

    private static List<string> Enumerate()
    {
        // The flags combine local queues and network connections, so shared printers added in
        // Windows are listed too.
        const uint flags = PrinterEnumLocal | PrinterEnumConnections;
        // Первый вызов узнаёт размер буфера, второй заполняет его структурами PRINTER_INFO_4.
        EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out var needed, out _);
        // Zero needed bytes means there is nothing to read, so the allocation and the second call
        // are skipped.
        if (needed == 0) return [];

        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out var count))
                throw new InvalidOperationException($"EnumPrinters: ошибка {Marshal.GetLastWin32Error()}");

            var names = new List<string>((int)count);
            // Records lie back to back, so the i-th one starts at i times the marshalled struct
            // size.
            var size = Marshal.SizeOf<PrinterInfo4>();
            for (var i = 0; i < count; i++)
            {
                // PtrToStructure copies the LPWStr fields into managed strings, so the names stay
                // valid after FreeHGlobal.
                var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size);
                if (!string.IsNullOrWhiteSpace(info.PrinterName)) names.Add(info.PrinterName);
            }
            return names;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Field order and the Unicode layout must match PRINTER_INFO_4 exactly, because the marshaller
    /// reads fields by position; only the name is used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? PrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ServerName;
        public uint Attributes;
    }

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr printers, uint size,
                                            out uint needed, out uint returned);
}
