/*
 * Draws receipt lines as black bold monospace text on a white bitmap as wide as the paper, then
 * turns the bitmap into an ESC/POS raster job. Render runs the work on the Avalonia UI thread and
 * returns null on any failure. RenderCore sets the font size from the measured width of one glyph
 * so that lineWidth characters fill widthPx. It then adds up the line heights to size the bitmap
 * and draws each line. Encode thresholds the pixels into 1-bit rows, sends them in bands of up to
 * 255 rows, and ends with a feed, an optional drawer pulse and a cut.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using EldeVex.Core.Services;
using System.Runtime.InteropServices;

namespace EldeVex.Core.Printing;

/// <summary>
/// Рисует чек картинкой шириной в бумагу и упаковывает её в растровое задание ESC/POS.
/// </summary>
internal static class ReceiptRaster
{
    /// <summary>
    /// Моноширинный шрифт обязателен: ширина строки в знаках переводится в кегль
    /// по ширине одного знака.
    /// </summary>
    private const string MonoFamily = "Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace";

    private static readonly Typeface Mono = new(
        new FontFamily(MonoFamily), FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);

    /// <summary>Строк точек в одной команде GS v 0</summary>
    private const int BandRows = 255;

    public static byte[]? Render(
        IReadOnlyList<ReceiptLine> lines, int lineWidth, int widthPx, bool openDrawer)
    {
        try
        {
            // Drawing runs on the UI thread; Invoke blocks the caller until the bytes are ready.
            return Dispatcher.UIThread.CheckAccess()
                ? RenderCore(lines, lineWidth, widthPx, openDrawer)
                : Dispatcher.UIThread.Invoke(() => RenderCore(lines, lineWidth, widthPx, openDrawer));
        }
        catch (Exception ex)
        {
            // Сбой растра не роняет печать: вызывающий получает null
            AppLog.Warn("printer", "чек картинкой не нарисован: " + ex.Message);
            return null;
        }
    }

    private static byte[]? RenderCore(
        IReadOnlyList<ReceiptLine> lines, int lineWidth, int widthPx, bool openDrawer)
    {
        // The ratio is width per unit of font size: ten zeros at size 100 measure W, so one glyph
        // at size 1 is W / 1000 wide.
        var fit = MeasureAdvanceRatio();
        // A zero ratio would make the font size below infinite.
        if (fit <= 0) return null;

        // Font size at which lineWidth characters span widthPx; for example, a ratio of 0.6, 48
        // characters and 576 px give 576 / (48 * 0.6) = 20.
        var baseSize = widthPx / (lineWidth * fit);
        // Margins scale with the font: at size 20 the top is 12 and the bottom 24.
        var top = baseSize * 0.6;
        var bottom = baseSize * 1.2;

        var height = top + bottom;
        // This sum must use the same LineHeight and Scale as the drawing loop, or the bottom lines
        // fall off the bitmap.
        foreach (var line in lines) height += LineHeight(baseSize * line.Scale);
        // Rounded up so the last line is not cut, and kept at one row or more so the bitmap size
        // is valid.
        var heightPx = Math.Max(1, (int)Math.Ceiling(height));

        using var target = new RenderTargetBitmap(
            new PixelSize(widthPx, heightPx), new Vector(96, 96));
        using (var ctx = target.CreateDrawingContext())
        {
            ctx.FillRectangle(Brushes.White, new Rect(0, 0, widthPx, heightPx));
            var y = top;
            foreach (var line in lines)
            {
                var size = baseSize * line.Scale;
                var lineHeight = LineHeight(size);
                if (line.IsDivider)
                {
                    var at = y + lineHeight / 2;
                    // Divider thickness grows with the font but never drops below 1.5.
                    var pen = new Pen(Brushes.Black, Math.Max(1.5, baseSize * 0.08));
                    ctx.DrawLine(pen, new Point(0, at), new Point(widthPx, at));
                    y += lineHeight;
                    continue;
                }
                if (line.Right is { } right)
                {
                    var l = Text(line.Left, size);
                    var r = Text(right, size);
                    ctx.DrawText(l, new Point(0, y));
                    // The right part ends flush with the paper edge, while the left part starts at
                    // zero.
                    ctx.DrawText(r, new Point(widthPx - r.Width, y));
                }
                else
                {
                    var text = Text(line.Left, size);
                    // Text wider than the paper starts at x = 0 and its tail is clipped, instead
                    // of starting at a negative x.
                    var x = line.Align switch
                    {
                        ReceiptAlign.Center => Math.Max(0, (widthPx - text.Width) / 2),
                        ReceiptAlign.Right => Math.Max(0, widthPx - text.Width),
                        _ => 0
                    };
                    ctx.DrawText(text, new Point(x, y));
                }
                y += lineHeight;
            }
        }

        // Encoding happens after the drawing context is disposed, so the drawing is already in the
        // bitmap.
        return Encode(target, widthPx, heightPx, openDrawer);
    }

    private static byte[] Encode(RenderTargetBitmap bitmap, int width, int height, bool openDrawer)
    {
        // Four bytes per pixel, read below as blue, green, red.
        var stride = width * 4;
        var buffer = stride * height;
        var pixels = Marshal.AllocHGlobal(buffer);
        try
        {
            bitmap.CopyPixels(new PixelRect(0, 0, width, height), pixels, buffer, stride);
            var bgra = new byte[buffer];
            Marshal.Copy(pixels, bgra, 0, buffer);

            // Each dot row packs 8 pixels per byte, rounded up: 576 px give 72 bytes, and 570 px
            // also give 72, with the last 6 bits left white.
            var rowBytes = (width + 7) / 8;
            var job = new List<byte>(rowBytes * height + 64);
            job.AddRange([0x1B, 0x40]);       // Инициализация
            job.AddRange([0x1C, 0x2E]);       // Выйти из режима двухбайтовых символов

            var row = 0;
            while (row < height)
            {
                // Bands hold at most BandRows rows: a height of 600 is sent as 255, 255 and 90
                // rows.
                var span = Math.Min(BandRows, height - row);
                // GS v 0 header in normal mode, giving the width in bytes and the height in dots,
                // each as a low byte then a high byte.
                job.AddRange([0x1D, 0x76, 0x30, 0x00,
                              (byte)(rowBytes & 0xFF), (byte)(rowBytes >> 8),
                              (byte)(span & 0xFF), (byte)(span >> 8)]);
                for (var y = 0; y < span; y++)
                {
                    var offset = (row + y) * stride;
                    for (var column = 0; column < rowBytes; column++)
                    {
                        var value = 0;
                        for (var bit = 0; bit < 8; bit++)
                        {
                            var x = column * 8 + bit;
                            if (x >= width) break;
                            var p = offset + x * 4;
                            // Weighted brightness from 0 to 255; pixels darker than 128 become
                            // black dots.
                            var luma = (bgra[p + 2] * 299 + bgra[p + 1] * 587 + bgra[p] * 114) / 1000;
                            // The leftmost pixel of each group of eight goes into the highest bit.
                            if (luma < 128) value |= 0x80 >> bit;   // В ESC/POS единица означает чёрный
                        }
                        job.Add((byte)value);
                    }
                }
                row += span;
            }

            // Feeds three lines after the image, then the drawer pulse is added if requested, and
            // the job ends with the cut command.
            job.AddRange([0x1B, 0x64, 0x03]);
            if (openDrawer) job.AddRange([0x1B, 0x70, 0x00, 0x19, 0x19]);
            job.AddRange([0x1D, 0x56, 0x42, 0x00]);
            return [.. job];
        }
        finally
        {
            // The unmanaged pixel buffer is freed even when copying or encoding throws.
            Marshal.FreeHGlobal(pixels);
        }
    }

    private static FormattedText Text(string value, double size) =>
        new(value, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Mono, size, Brushes.Black);

    /// <summary>Ширина одного знака в кеглях</summary>
    private static double MeasureAdvanceRatio() => Text("0000000000", 100).Width / 1000;

    /// <summary>Шаг строки, по которому распределён кадр</summary>
    private static double LineHeight(double size) => size * 1.42;
}
