namespace EldeVex.Core.Formatting;

/// <summary>Русская плюрализация для чисел, привязанных к существительному.</summary>
public static class Plural
{
    /// <summary>1 чек / 2 чека / 5 чеков / 11 чеков / 21 чек.</summary>
    public static string Pick(int count, string one, string few, string many)
    {
        // A negative count takes the same form as its absolute value.
        var n = Math.Abs(count);
        var mod10 = n % 10;
        var mod100 = n % 100;
        // 11 is excluded, so 21 takes the first form but 11 takes the third.
        if (mod10 == 1 && mod100 != 11)
        {
            return one;
        }

        // 12–14 take the third form even though their last digit is 2–4, while 22–24 take the
        // second.
        return mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14 ? few : many;
    }
}
