using System.Text;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// Constante si helpere ale protocolului casei fiscale.
/// </summary>
public static class FiscatProtocol
{
    public const int DefaultPort = 8002;

    /// <summary>Lungimea maxima a numelui cashierului, in octeti UTF-8.</summary>
    public const int CashierMaxBytes = 64;
    /// <summary>Lungimea maxima a numelui produsului, in octeti UTF-8.</summary>
    public const int ProductNameMaxBytes = 128;
    /// <summary>ExternalID — max 36 CARACTERE, nu octeti.</summary>
    public const int ExternalIdMaxChars = 36;
    /// <summary>Lungimea maxima a unui mesaj de log propriu, in octeti UTF-8.</summary>
    public const int CustomLogMaxBytes = 1024;

    /// <summary>Fallback cand numele cashierului e gol dupa sanitizare.</summary>
    public const string CashierFallback = "Кассир";

    /// <summary>
    /// Taie stringul la MAXIMUL de scalar-values UTF-8 ce incap in maxBytes,
    /// fara sa separe o pereche de surogati.
    /// </summary>
    public static string TruncateUtf8(string value, int maxBytes)
    {
        // A string that already fits is returned unchanged, without building a new one.
        if (Encoding.UTF8.GetByteCount(value) <= maxBytes) return value;
        var sb = new StringBuilder();
        int used = 0;
        // Walking runes keeps surrogate pairs whole. A lone surrogate comes out as U+FFFD, which
        // takes 3 bytes.
        foreach (var rune in value.EnumerateRunes())
        {
            int len = rune.Utf8SequenceLength;
            // This stops at the first rune that does not fit, so the result is a leading part of
            // the input. For example, "ab€" with maxBytes 4 gives "ab", because 1+1+3 = 5 > 4.
            if (used + len > maxBytes) break;
            sb.Append(rune.ToString());
            used += len;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Numele cashierului: control chars -> spatiu, trim, colaps de spatii,
    /// trunchiere 64 B UTF-8, iar daca iese gol -> fallback "Кассир".
    /// </summary>
    public static string CashierName(string? raw)
    {
        var sb = new StringBuilder();
        // Null input is treated as empty and ends in the fallback name.
        foreach (char c in raw ?? string.Empty)
            sb.Append(char.IsControl(c) ? ' ' : c);
        // Trim runs before collapsing, and collapsing merges only U+0020, so tabs and newlines
        // have to be turned into spaces first.
        string cleaned = CollapseSpaces(sb.ToString().Trim());
        // Trim again, because truncation can stop right after a space and leave it trailing.
        string name = TruncateUtf8(cleaned, CashierMaxBytes).Trim();
        return name.Length == 0 ? CashierFallback : name;
    }

    /// <summary>
    /// Forma ExternalID: max 36 caractere, toate in [!-~] (ASCII printabil,
    /// fara spatii).
    /// </summary>
    public static bool IsValidExternalId(string? value)
    {
        // Length counts UTF-16 chars. Since only ASCII passes, that count equals the byte count.
        if (string.IsNullOrEmpty(value) || value.Length > ExternalIdMaxChars) return false;
        foreach (char c in value)
            if (c < '!' || c > '~') return false;
        return true;
    }

    /// <summary>Colapseaza secventele de spatiu intr-un singur spatiu.</summary>
    private static string CollapseSpaces(string text)
    {
        var sb = new StringBuilder(text.Length);
        bool prevSpace = false;
        foreach (char c in text)
        {
            if (c == ' ')
            {
                if (!prevSpace) sb.Append(c);
                prevSpace = true;
            }
            else
            {
                sb.Append(c);
                prevSpace = false;
            }
        }
        return sb.ToString();
    }

    /// <summary>Tipuri de operatii de numerar.</summary>
    public static class CashOperation
    {
        public const string ManualAdd = "MANUAL_ADD";
        public const string ManualSub = "MANUAL_SUB";
    }

    /// <summary>
    /// Coduri de rezultat ale casei fiscale.
    /// </summary>
    public static class Rc
    {
        public const string Success = "SUCCESS";
        public const string PrinterIsBusy = "PRINTER_IS_BUSY";
        public const string FdNotFound = "FD_NOT_FOUND";
        public const string DuplicatedExternalId = "DUPLICATED_EXTERNAL_ID";
        public const string ShiftMustBeOpened = "SHIFT_MUST_BE_OPENED";
        public const string ShiftMustBeClosed = "SHIFT_MUST_BE_CLOSED";
        public const string ShiftTooLong = "SHIFT_TOO_LONG";
        public const string OutOfPaper = "OUT_OF_PAPER";
        public const string CashNotEnough = "CASH_NOT_ENOUGH";
        public const string BalanceIsNegative = "BALANCE_IS_NEGATIVE";
        public const string CoreIsBlocked = "CORE_IS_BLOCKED";
        public const string CoreIsNotActivated = "CORE_IS_NOT_ACTIVATED";
        public const string FiscalModuleExpired = "FISCAL_MODULE_EXPIRED";
        public const string InvalidDoc = "INVALID_DOC";
    }
}
