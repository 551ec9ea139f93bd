/*
 * Parses JSON text or UTF-8 bytes into a JsonObject, returning null for blank input, malformed
 * JSON or a non-object root. Loose readers (Str, Flag, Whole, Strings) turn strings, numbers and
 * booleans into text through Content and coerce from that text. StrictString and StrictWhole
 * accept only the matching JSON kind. Text serialises an object back without indentation and with
 * relaxed escaping.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// JSON ФР: разбор без исключений (неверный JSON — null) и чтение значений
/// по имени с мягким приведением типов.
/// </summary>
internal static class FiscatJson
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII text such as Cyrillic unescaped in the output.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Text(JsonObject value) => value.ToJsonString(Compact);

    public static JsonObject? ParseObject(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // Arrays, scalars and the literal null are valid JSON but not objects, so they also
            // give null.
            if (JsonNode.Parse(text) is not JsonObject root) return null;
            // Lazily raised errors, for example for a repeated property name, surface during this
            // walk and end in the catch below as null.
            Touch(root);
            return root;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Разбирает ответ из сети как UTF-8.</summary>
    public static JsonObject? ParseObject(byte[] bytes)
    {
        try
        {
            // Invalid UTF-8 sequences decode to replacement characters rather than failing; a null
            // array ends in the ArgumentException catch.
            return ParseObject(Encoding.UTF8.GetString(bytes));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Обходит всё дерево, чтобы ошибки разбора всплыли здесь, а не при чтении значений.
    /// </summary>
    private static void Touch(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var pair in obj) Touch(pair.Value);
                break;
            case JsonArray arr:
                foreach (var item in arr) Touch(item);
                break;
        }
    }

    /// <summary>
    /// A missing property, a JSON null, an object or an array all give null.
    /// </summary>
    private static JsonValue? Primitive(this JsonObject obj, string name) =>
        obj.TryGetPropertyValue(name, out var value) ? value as JsonValue : null;

    private static string? Content(JsonValue value)
    {
        var kind = value.GetValueKind();
        return kind switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Number => value.ToJsonString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    /// <summary>
    /// Строка, число или булево значение как текст; иначе null.
    /// </summary>
    public static string? Str(this JsonObject obj, string name) =>
        obj.Primitive(name) is { } value ? Content(value) : null;

    /// <summary>
    /// Strings "true" and "false" count as well as JSON booleans, but matching is case-sensitive,
    /// so "True" gives null.
    /// </summary>
    public static bool? Flag(this JsonObject obj, string name)
    {
        return obj.Str(name) switch
        {
            "true" => true,
            "false" => false,
            _ => null,
        };
    }

    /// <summary>Целое из числа или строки; дробная запись допускается, если она целая.</summary>
    public static long? Whole(this JsonObject obj, string name)
    {
        var text = obj.Str(name);
        if (text is null) return null;
        // Example: "42" or 42 parse here directly; 42.0 and "1e3" fall through to the double path
        // and give 42 and 1000; 2.5 and true give null.
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
        {
            return whole;
        }
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)) return null;
        // The 9e15 bound keeps values below 2^53, where every whole double is exact, so the cast
        // to long loses nothing.
        return double.IsFinite(real) && real == Math.Floor(real) && Math.Abs(real) < 9e15
            ? (long)real
            : null;
    }

    public static JsonObject? Obj(this JsonObject obj, string name) =>
        obj.TryGetPropertyValue(name, out var value) ? value as JsonObject : null;

    public static JsonArray? Arr(this JsonObject obj, string name) =>
        obj.TryGetPropertyValue(name, out var value) ? value as JsonArray : null;

    public static List<string> Strings(this JsonObject obj, string name)
    {
        var result = new List<string>();
        // A missing or non-array property gives an empty list; null, object and array elements are
        // skipped.
        foreach (var item in obj.Arr(name) ?? new JsonArray())
        {
            if (item is JsonValue value && Content(value) is { } text) result.Add(text);
        }
        return result;
    }

    /// <summary>Только строковое значение, без приведения типов.</summary>
    public static string? StrictString(this JsonObject obj, string name)
    {
        var value = obj.Primitive(name);
        return value is not null && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : null;
    }

    /// <summary>
    /// Only integer number text passes: 42 gives 42, while 42.0, 1e3 and the string "42" give null.
    /// </summary>
    public static long? StrictWhole(this JsonObject obj, string name)
    {
        var value = obj.Primitive(name);
        return value is not null && value.GetValueKind() == JsonValueKind.Number &&
               long.TryParse(value.ToJsonString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                   out var whole)
            ? whole
            : null;
    }
}
