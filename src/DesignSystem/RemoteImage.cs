using System.Net.Http;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace EldeVex.DesignSystem;

/// <summary>
/// Картинка по адресу <see cref="Source"/>, уменьшенная при декодировании до ширины
/// <see cref="DecodeWidth"/>. Пока картинки нет (грузится, не загрузилась или адреса нет), видна
/// иконка-заглушка <see cref="Placeholder"/>. Загруженные картинки держатся в общем кеше в памяти,
/// пока его не очистят (<see cref="ClearCache"/>).
/// </summary>
public sealed class RemoteImage : TemplatedControl
{
    public static readonly StyledProperty<string?> SourceProperty =
        AvaloniaProperty.Register<RemoteImage, string?>(nameof(Source));

    public static readonly StyledProperty<int> DecodeWidthProperty =
        AvaloniaProperty.Register<RemoteImage, int>(nameof(DecodeWidth), 400);

    public static readonly StyledProperty<Geometry?> PlaceholderProperty =
        AvaloniaProperty.Register<RemoteImage, Geometry?>(nameof(Placeholder));

    public static readonly StyledProperty<IBrush?> PlaceholderBrushProperty =
        AvaloniaProperty.Register<RemoteImage, IBrush?>(nameof(PlaceholderBrush));

    public static readonly StyledProperty<double> PlaceholderSizeProperty =
        AvaloniaProperty.Register<RemoteImage, double>(nameof(PlaceholderSize), 24.0);

    /// <summary>Загруженная картинка; null, пока её нет.</summary>
    public static readonly DirectProperty<RemoteImage, Bitmap?> BitmapProperty =
        AvaloniaProperty.RegisterDirect<RemoteImage, Bitmap?>(nameof(Bitmap), image => image.Bitmap);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // Key: decode width and address. Used from the UI thread only.
    private static readonly Dictionary<string, Bitmap> Cache = [];

    private Bitmap? _bitmap;

    static RemoteImage()
    {
        SourceProperty.Changed.AddClassHandler<RemoteImage>((image, _) => image.Load());
        DecodeWidthProperty.Changed.AddClassHandler<RemoteImage>((image, _) => image.Load());
    }

    /// <summary>Сколько картинок сейчас в кеше.</summary>
    public static int CachedCount => Cache.Count;

    /// <summary>Забывает все загруженные картинки; уже показанные остаются на экране.</summary>
    public static void ClearCache() => Cache.Clear();

    public string? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public int DecodeWidth
    {
        get => GetValue(DecodeWidthProperty);
        set => SetValue(DecodeWidthProperty, value);
    }

    public Geometry? Placeholder
    {
        get => GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public IBrush? PlaceholderBrush
    {
        get => GetValue(PlaceholderBrushProperty);
        set => SetValue(PlaceholderBrushProperty, value);
    }

    public double PlaceholderSize
    {
        get => GetValue(PlaceholderSizeProperty);
        set => SetValue(PlaceholderSizeProperty, value);
    }

    public Bitmap? Bitmap
    {
        get => _bitmap;
        private set => SetAndRaise(BitmapProperty, ref _bitmap, value);
    }

    private async void Load()
    {
        string? source = Source;
        int width = Math.Max(1, DecodeWidth);
        if (string.IsNullOrWhiteSpace(source) || !Uri.TryCreate(source, UriKind.Absolute, out Uri? uri))
        {
            Bitmap = null;
            return;
        }

        string key = width + "|" + source;
        if (Cache.TryGetValue(key, out Bitmap? cached))
        {
            Bitmap = cached;
            return;
        }

        Bitmap = null;
        Bitmap? loaded;
        try
        {
            byte[] bytes = await Http.GetByteArrayAsync(uri);
            loaded = await Task.Run(() =>
            {
                using var stream = new MemoryStream(bytes);
                return Bitmap.DecodeToWidth(stream, width);
            });
        }
        catch (Exception)
        {
            // No picture (network, bad address or data that is not an image): the placeholder stays.
            // Nothing may escape an async void handler.
            return;
        }

        Cache[key] = loaded;

        // The address may have changed while this one was loading.
        if (Source == source && Math.Max(1, DecodeWidth) == width)
        {
            Bitmap = loaded;
        }
    }
}
