/*
 * Checks the formatting and parsing helpers for money, typed amounts, phone numbers, Russian
 * plurals, dates and packs, mostly as table-driven cases of input and expected text. The
 * money-symbol test changes a shared static symbol, so it runs on the UI session and restores the
 * default before it ends.
 */
using EldeVex.Core.Formatting;
using EldeVex.Core.Utilities;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests;

public class FormattingTests
{
    /// <summary>
    /// Expected strings write '_' where the no-break space that groups thousands goes, and it is
    /// swapped in before comparing.
    /// </summary>
    private const char Nbsp = '\u00A0';

    [Theory]
    [InlineData("12430", "12_430 ₽")]
    [InlineData("32.1", "32,10 ₽")]
    [InlineData("-5", "-5 ₽")]
    public void Money_prints_whole_rubles_without_kopecks_and_groups_thousands(string value, string expected)
    {
        // Parsed with the invariant culture so "32.1" reads the same on any machine; 32.1 prints
        // with kopecks as 32,10, while whole amounts print none.
        Assert.Equal(expected.Replace('_', Nbsp), Money.Rub(decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// On the UI thread: the shell reformats on the change through UiThread.Post, and the symbol is
    /// shared with the UI tests, which the session runs one at a time.
    /// </summary>
    [Fact]
    public void Money_symbol_change_reformats_and_receipt_suffix_follows() => UiSession.Run(() =>
    {
        var raised = 0;
        void OnChanged() => raised++;
        Money.SymbolChanged += OnChanged;
        try
        {
            // A blank symbol is ignored and raises no change event.
            Money.SetSymbol("  ");
            Assert.Equal(0, raised);
            Money.SetSymbol("сом");
            Assert.Equal(1, raised);
            Assert.Equal("10,50 сом", Money.RubFromKopecks(1050));
            Assert.Equal("сом", Money.ReceiptSuffix(Money.Symbol));
        }
        finally
        {
            // Restores the default symbol and unsubscribes even when an assert fails, so later UI
            // tests see the default.
            Money.SetSymbol(null);
            Money.SymbolChanged -= OnChanged;
        }

        Assert.Equal("р.", Money.ReceiptSuffix(Money.Symbol));
    });

    [Theory]
    [InlineData("1 234,567", "1234,56")]
    [InlineData(",5", "5")]
    [InlineData("1.2.3", "1,23")]
    [InlineData("abc", "")]
    public void MoneyInput_sanitizes_to_digits_and_one_comma(string raw, string expected)
    {
        // "1.2.3" gives "1,23": the first separator becomes the comma and later ones are dropped;
        // a leading comma is dropped, and kopecks are cut to two digits.
        Assert.Equal(expected, MoneyInput.Sanitize(raw));
    }

    [Fact]
    public void MoneyInput_round_trips_between_text_and_amount()
    {
        Assert.Equal(120.5m, MoneyInput.Parse(MoneyInput.Sanitize("120,50")));
        Assert.Equal(0m, MoneyInput.Parse(""));
        Assert.Equal("120,5", MoneyInput.Format(120.50m));
        Assert.Equal("", MoneyInput.Format(0m));
        // Display groups thousands with no-break spaces, and Sanitize strips them again on the way
        // back to a number.
        Assert.Equal($"1{Nbsp}234{Nbsp}567,8", MoneyInput.Display("1234567,8"));
        Assert.Equal(1234567.8m, MoneyInput.Parse(MoneyInput.Sanitize(MoneyInput.Display("1234567,8"))));
    }

    [Theory]
    [InlineData("8 (912) 345-67-89", "+7 912 345-67-89", "+79123456789")]
    [InlineData("+7912345", "+7 912 345", "")]
    [InlineData("9123456789", "+7 912 345-67-89", "+79123456789")]
    [InlineData(null, "+7 ", "")]
    public void Phone_masks_and_normalizes_russian_numbers(string? raw, string masked, string normalized)
    {
        // A leading 8 becomes +7; "+7912345" is too short to normalize and gives an empty string,
        // and null masks to just "+7 ".
        Assert.Equal(masked, Phone.FormatRu(raw));
        Assert.Equal(normalized, Phone.Normalized(raw));
    }

    [Theory]
    [InlineData(1, "чек")]
    [InlineData(2, "чека")]
    [InlineData(5, "чеков")]
    [InlineData(11, "чеков")]
    [InlineData(12, "чеков")]
    [InlineData(21, "чек")]
    [InlineData(24, "чека")]
    [InlineData(-3, "чека")]
    public void Plural_picks_the_russian_form(int count, string expected)
    {
        // 11 and 12 take the "many" form unlike 1 and 2, and -3 is formed like 3.
        Assert.Equal(expected, Plural.Pick(count, "чек", "чека", "чеков"));
    }

    [Fact]
    public void RuFormat_signs_money_and_writes_the_year_only_for_other_years()
    {
        Assert.Equal("−5 ₽", RuFormat.SignedMoney(-5m));
        // The date is built at the local offset for this year, so only the year decides whether it
        // is printed.
        var thisYear = new DateTimeOffset(DateTime.Now.Year, 5, 21, 13, 40, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(DateTime.Now.Year, 5, 21)));
        Assert.Equal("21 мая, 13:40", RuFormat.DateTime(thisYear));
        Assert.Equal("21 мая 2020 г., 13:40", RuFormat.DateTime(thisYear.AddYears(2020 - thisYear.Year)));
        Assert.Equal("21 мая 2020 г.", RuFormat.Day(thisYear.AddYears(2020 - thisYear.Year)));
    }

    [Fact]
    public void Pack_converts_between_packs_and_base_units()
    {
        // A blank name, a zero size or a NaN size all give no pack.
        Assert.Null(Pack.TryCreate(" ", 1, "шт"));
        Assert.Null(Pack.TryCreate("ящик", 0, "шт"));
        Assert.Null(Pack.TryCreate("ящик", double.NaN, "шт"));

        // The name is trimmed: 75 bottles of 0.5 l make 37.5 l, and 1.5 l is 3 bottles.
        var bottle = Pack.TryCreate(" бутылка ", 0.5, "л")!;
        Assert.Equal(37.5, bottle.ToBase(75));
        Assert.Equal(3, bottle.ToPacks(1.5));
        Assert.Equal("бутылка = 0,5 л", bottle.Caption);
        Assert.Equal("75 × бутылка 0,5 л = 37,5 л", bottle.Math(75));
        Assert.Equal("буты.", bottle.Short);
        // Round hides the float error of 0.1 × 3.
        Assert.Equal(0.3, PackMath.Round(0.1 * 3));
        Assert.Equal(0.5, PackMath.ParseQty("0,5"));
        Assert.Null(PackMath.ParseQty("abc"));
        Assert.Equal("Оплата при получении", StoreFormat.PaymentTerms(" on_delivery "));
        Assert.Equal("NET30", StoreFormat.PaymentTerms("NET30"));
    }
}
