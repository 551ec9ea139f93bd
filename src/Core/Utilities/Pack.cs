using System.Globalization;

namespace EldeVex.Core.Utilities;

/// <summary>
/// Фасовка: название упаковки + РАЗМЕР одной упаковки + ЕДИНИЦА.
/// Пример: 75 упаковок по 0.5 л → 75 × 0.5 = 37.5 л.
/// </summary>
public sealed class Pack
{
    private Pack(string label, double size, string unit)
    {
        Label = label;
        Size = size;
        Unit = unit;
    }

    public string Label { get; }
    public double Size { get; }
    public string Unit { get; }

    /// <summary>Фабрика с проверкой: непустое название, конечный размер > 0, иначе null.</summary>
    public static Pack? TryCreate(string? label, double? size, string? unit)
    {
        // Whitespace-only labels trim to empty and are rejected.
        var l = label?.Trim();
        if (string.IsNullOrEmpty(l)) return null;
        // Null, NaN, infinity, zero and negative sizes are rejected, so ToPacks never divides by
        // zero.
        if (size is not { } s || !double.IsFinite(s) || s <= 0) return null;
        return new Pack(l, s, unit!);
    }

    /// <summary>Упаковок/единиц фасовки → базовое количество (шт/л/кг).</summary>
    public double ToBase(double packs) => PackMath.Round(packs * Size);

    /// <summary>Базовое количество → упаковок (округлено до 0.000001, чтобы не получать 1.9999...).</summary>
    public double ToPacks(double baseQty) => PackMath.Round(baseQty / Size);

    /// <summary>Компактный значок: название до 5 букв целиком, иначе первые 4 буквы + точка.</summary>
    public string Short => Label.Length <= 5 ? Label : Label[..4] + ".";

    /// <summary>Правило фасовки продукта: «Ящик = 12 шт».</summary>
    public string Caption => $"{Label} = {PackMath.Qty(Size)} {Unit}";

    /// <summary>Расчёт на экран: «75 × Ящик 12 шт = 900 шт».</summary>
    public string Math(double packs) =>
        $"{PackMath.Qty(packs)} × {Label} {PackMath.Qty(Size)} {Unit} = {PackMath.Qty(ToBase(packs))} {Unit}";

    /// <summary>«75 × ящик» — сколько упаковок в этом количестве (проверка на глаз).</summary>
    public string Count(double baseQty) => PackMath.Qty(ToPacks(baseQty)) + " × " + Label;
}

/// <summary>Округление, печать количеств (1000.0 → «1000», 0.5 → «0,5») и разбор ввода с запятой.</summary>
public static class PackMath
{
    /// <summary>
    /// Rounds to six decimals, so 0.1 × 3 = 0.30000000000000004 becomes 0.3. Math.Round's default
    /// sends exact midpoints to the even neighbour.
    /// </summary>
    public static double Round(double n) => Math.Round(n * 1_000_000) / 1_000_000;

    public static string Qty(double n)
    {
        var r = Round(n);
        // Whole values print through long with invariant culture, so there are no separators. The
        // 1e15 bound keeps the cast inside long range. Other values use ru-RU with up to six
        // places, so 0.5 prints as "0,5".
        if (r == Math.Round(r) && Math.Abs(r) < 1e15)
            return ((long)r).ToString(CultureInfo.InvariantCulture);
        return r.ToString("0.######", CultureInfo.GetCultureInfo("ru-RU"));
    }

    /// <summary>Разбор количества с запятой или точкой; пусто/мусор → null.</summary>
    public static double? ParseQty(string? raw)
    {
        // A comma becomes a dot before the invariant parse, so "0,5" reads as 0.5 and "1,000"
        // reads as 1.
        var s = raw?.Replace(',', '.').Trim();
        if (string.IsNullOrEmpty(s)) return null;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? v
            : null;
    }

    public static readonly string[] PackPresets =
    {
        "упаковка", "пачка", "бутылка", "банка", "ящик", "коробка", "мешок", "канистра", "рулон"
    };

    public static readonly string[] UnitPresets = { "шт", "кг", "г", "л", "мл", "м", "порция" };
}
