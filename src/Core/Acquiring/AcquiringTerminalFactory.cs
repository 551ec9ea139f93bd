/*
 * Picks an acquiring terminal from the restaurant's settings and implements the message layer for
 * the INPAS DC1000SB service. The factory maps the provider to one of three results: no terminal,
 * an INPAS dual-connector terminal, or the shared manual terminal, with a warning logged for
 * providers that have no protocol. The codec builds XML requests, decodes the service's reply
 * bytes into text, and parses XML or JSON into an InpasDcResponse of numbered fields. A parsed
 * reply then goes through ToResult, which returns a TerminalResult or throws a TerminalException
 * and uses MaskPan and DecodeReceipt for the card number and receipt.
 */
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Core.Acquiring;

/// <summary>
/// Выбор терминала эквайринга по настройке ресторана. Расширяется здесь:
/// новый провайдер — ещё одна ветка create + кодек под его протокол.
/// </summary>
public static class AcquiringTerminalFactory
{
    /// <summary>
    /// Log category shared by every warning the fallback branches of Create write.
    /// </summary>
    const string Category = "ACQUIRING";

    /// <summary>
    /// Терминал для настроек ресторана. Для INPAS — терминал через службу DC;
    /// провайдеры без подключённого протокола принимаются как ручной терминал.
    /// </summary>
    public static IAcquiringTerminal Create(AcquiringSettingsDto settings)
    {
        // Null settings are replaced by AcquiringSettingsDto.Manual, so the switch always runs on
        // an object.
        var current = settings ?? AcquiringSettingsDto.Manual;
        switch (current.NormalizedProvider)
        {
            // These providers get null rather than a terminal object, so callers of Create must
            // handle a null result.
            case "none":
            case "sbp_qr":
                return null;
            case "inpas":
                return new InpasDualConnectorTerminal(current, client: null);
            case "sber":
                AppLog.Warn(Category, "Провайдер sber: протокол TTK не подключён — карта принимается как на ручном терминале");
                return ManualTerminal.Instance;
            case "arcus":
                AppLog.Warn(Category, "Провайдер arcus пока не поддержан Windows-кассой — карта принимается как на ручном терминале");
                return ManualTerminal.Instance;
            // An explicit manual provider and a blank normalized provider both get the shared
            // manual terminal with no warning, unlike the fallback branches around them.
            case "manual":
            case "":
                return ManualTerminal.Instance;
            // Any unlisted provider falls back to the manual terminal; the warning quotes the raw
            // Provider value, not the normalized one, so the log shows what was actually
            // configured.
            default:
                AppLog.Warn(Category, $"Неизвестный провайдер эквайринга «{current.Provider}» — карта принимается как на ручном терминале");
                return ManualTerminal.Instance;
        }
    }

    /// <summary>Касса обязана дождаться исхода операции на терминале, а не пробивать чек следом.</summary>
    public static bool RequiresTerminal(AcquiringSettingsDto settings)
    {
        // Only inpas gives true, matching the one branch of Create that builds a protocol
        // terminal; null settings give false.
        return settings is not null && settings.NormalizedProvider == "inpas";
    }

    /// <summary>Пояснение под кнопкой «Карта»: провайдер выбран, а протокола терминала нет — ввод честно ручной.</summary>
    public static string ManualFallbackNote(AcquiringSettingsDto settings)
    {
        // Only sber and arcus get a note; null settings, inpas, manual and unknown providers all
        // give null, so an unknown provider is logged by Create but gets no note here.
        return settings?.NormalizedProvider switch
        {
            "sber" => "Терминал Сбера к кассе не подключён — сумму на нём вводите сами.",
            "arcus" => "Терминал Arcus к кассе не подключён — сумму на нём вводите сами.",
            _ => null
        };
    }
}

/// <summary>Одно поле запроса/ответа DC1000SB.</summary>
internal readonly record struct InpasField(int Id, string Value);

/// <summary>
/// Разобранный ответ DC1000SB: либо ошибка службы (корневой errorcode),
/// либо поля операции id→value (в hex-полях — уже декодированы в текст).
/// </summary>
internal sealed class InpasDcResponse
{
    /// <summary>
    /// Filled only from the root errorcode element or property; any non-blank value makes IsError
    /// true.
    /// </summary>
    public string ErrorCode { get; set; }
    public string ErrorDescription { get; set; }
    public Dictionary<int, string> Fields { get; } = new();

    public bool IsError => !string.IsNullOrWhiteSpace(ErrorCode);

    /// <summary>
    /// Returns the trimmed value, or null when the id is missing or its value is empty or
    /// whitespace, e.g. " 1 " gives "1"; callers rely on this null to chain ?? fallbacks.
    /// </summary>
    public string Field(int id)
    {
        return Fields.TryGetValue(id, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }
}

/// <summary>
/// Сообщения DC1000SB: кодек запроса и разбор ответа службы. Запрос уходит
/// в windows-1251; ответ принимаем в UTF-8 или windows-1251 — по BOM
/// или объявленной кодировке.
/// </summary>
internal static class InpasDcCodec
{
    /// <summary>
    /// Field numbers of the DC1000SB message; ToResult reads 10, 13, 14, 15, 19, 27, 39 and 90 from
    /// replies.
    /// </summary>
    public const int FieldAmount = 0;
    public const int FieldCurrency = 4;
    public const int FieldPan = 10;
    public const int FieldAuthCode = 13;
    public const int FieldRrn = 14;
    public const int FieldHostCode = 15;
    public const int FieldText = 19;
    public const int FieldOperation = 25;
    public const int FieldTerminalId = 27;
    public const int FieldStatus = 39;
    public const int FieldReceipt = 90;

    /// <summary>
    /// Operation and currency codes are strings because they travel as field values.
    /// </summary>
    public const string OpPurchase = "1";
    public const string OpCancel = "4";
    public const string OpRefund = "29";
    public const string OpTestLink = "26";
    public const string OpSettlement = "59";
    public const string CurrencyRub = "643";

    /// <summary>
    /// Named values of field 39; any other number gets ToResult's generic "статус N" text.
    /// </summary>
    const int StatusUndefined = 0;
    const int StatusApproved = 1;
    const int StatusEmergencyCancel = 13;
    const int StatusDeclined = 16;
    const int StatusApprovedOffline = 17;
    const int StatusNoConnection = 34;
    const int StatusInterrupted = 53;

    /// <summary>
    /// Fields are written sorted by Id, values and session id are XML-escaped, and numbers use the
    /// invariant culture. The header declares windows-1251 but a string is returned, so the bytes
    /// sent must be encoded to match that declaration.
    /// </summary>
    public static string BuildRequest(IEnumerable<InpasField> fields, int timeoutSec, string sessionId)
    {
        // Поля — в порядке возрастания id.
        var xml = new System.Text.StringBuilder(256);
        xml.Append("<?xml version=\"1.0\" encoding=\"windows-1251\"?><request>");
        // OrderBy is stable and nothing is merged, so duplicate ids are all written in their
        // original relative order.
        foreach (var field in fields.OrderBy(f => f.Id))
        {
            xml.Append("<field id=\"").Append(field.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append("\">").Append(Escape(field.Value)).Append("</field>");
        }
        xml.Append("<timeout>").Append(timeoutSec.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("</timeout>");
        xml.Append("<sessionID>").Append(Escape(sessionId)).Append("</sessionID>");
        xml.Append("</request>");
        return xml.ToString();
    }

    /// <summary>
    /// Session ID — 18-значное число, детерминированно выведенное из ключа
    /// через SHA-256: один и тот же ключ даёт один и тот же номер.
    /// </summary>
    public static string SessionId(string seed)
    {
        var digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
        // The first eight digest bytes are read as a UInt64 in machine byte order and reduced
        // modulo 10^18, giving 0 to 999,999,999,999,999,999.
        var value = BitConverter.ToUInt64(digest, 0) % 1_000_000_000_000_000_000UL;
        // D18 pads with leading zeros, so the id is always 18 characters, e.g. 42 becomes
        // "000000000000000042".
        return value.ToString("D18", System.Globalization.CultureInfo.InvariantCulture);
    }

    static string Escape(string value)
    {
        // Ampersand goes first so the entities added by the later replacements are not escaped
        // again; apostrophes are left unchanged.
        return value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }

    /// <summary>
    /// Разбирает ответ службы: XML или JSON — по первому значащему символу.
    /// </summary>
    public static InpasDcResponse Parse(ReadOnlySpan<byte> body, string charset)
    {
        // A decoded BOM character and leading whitespace are stripped so the first character can
        // pick the format; trailing text is kept.
        var text = Decode(body, charset).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.Length == 0)
        {
            throw new TerminalException(TerminalException.Kind.Protocol, "Inpas DC: пустой ответ службы");
        }

        var response = text[0] switch
        {
            '<' => ParseXml(text),
            '{' => ParseJson(text),
            _ => throw new TerminalException(TerminalException.Kind.Protocol, "Inpas DC: ответ не распознан")
        };
        // A reply with neither an error code nor any field is rejected, while an error reply
        // without fields passes so ToResult can map its code.
        if (!response.IsError && response.Fields.Count == 0)
        {
            throw new TerminalException(TerminalException.Kind.Protocol, "Inpas DC: в ответе нет полей");
        }
        return response;
    }

    static string Decode(ReadOnlySpan<byte> body, string charset)
    {
        // BOM решает всегда: UTF-8.
        if (body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF)
        {
            // With a UTF-8 BOM the charset argument is ignored and the three BOM bytes are
            // skipped.
            return System.Text.Encoding.UTF8.GetString(body.Slice(3));
        }

        // A non-blank charset argument wins over the XML declaration; the body is sniffed only
        // when it is blank.
        var declared = string.IsNullOrWhiteSpace(charset) ? SniffXmlEncoding(body) : charset;
        // Неизвестную кодировку считаем 1251.
        return declared is not null && declared.Contains("utf-8", StringComparison.OrdinalIgnoreCase)
            ? System.Text.Encoding.UTF8.GetString(body)
            : CyrillicEncoding.Cp1251.GetString(body);
    }

    /// <summary>Кодировка из XML-заголовка ответа (encoding="..."), если она там объявлена.</summary>
    static string SniffXmlEncoding(ReadOnlySpan<byte> body)
    {
        // Only the first 120 bytes are inspected, read as ASCII; a declaration starting later is
        // not found and the reply decodes as windows-1251.
        var head = System.Text.Encoding.ASCII.GetString(body.Slice(0, Math.Min(body.Length, 120)));
        var at = head.IndexOf("encoding=", StringComparison.OrdinalIgnoreCase);
        if (at < 0 || at + 10 >= head.Length)
        {
            return null;
        }
        // "encoding=" is nine characters, so at + 9 is the opening quote and the value starts at
        // at + 10, e.g. encoding="UTF-8" yields UTF-8.
        var quote = head[at + 9];
        var end = head.IndexOf(quote, at + 10);
        // An unquoted value or no closing quote within the 120 characters gives null.
        if (quote is not ('"' or '\'') || end <= 0)
        {
            return null;
        }
        return head.Substring(at + 10, end - (at + 10));
    }

    static InpasDcResponse ParseXml(string text)
    {
        System.Xml.Linq.XDocument document;
        try
        {
            // Malformed XML becomes a Protocol TerminalException that keeps the XmlException as
            // its inner error.
            document = System.Xml.Linq.XDocument.Parse(text);
        }
        catch (System.Xml.XmlException error)
        {
            throw new TerminalException(TerminalException.Kind.Protocol, "Inpas DC: ответ не распознан (XML)", error);
        }

        var response = new InpasDcResponse();
        // Only direct children of the root are examined, matched by local name case-insensitively,
        // so namespaces and nesting are ignored.
        foreach (var element in document.Root?.Elements() ?? Enumerable.Empty<System.Xml.Linq.XElement>())
        {
            var local = element.Name.LocalName;
            if (local.Equals("field", StringComparison.OrdinalIgnoreCase))
            {
                // Fields whose id is missing or not an integer are skipped; a repeated id
                // overwrites the earlier value.
                if (int.TryParse(element.Attribute("id")?.Value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var id))
                {
                    // Hex decoding applies only when the hex attribute equals "true" in any case.
                    var hex = string.Equals(element.Attribute("hex")?.Value, "true", StringComparison.OrdinalIgnoreCase);
                    response.Fields[id] = hex ? FromHex(element.Value) : element.Value;
                }
            }
            else if (local.Equals("errorcode", StringComparison.OrdinalIgnoreCase))
            {
                response.ErrorCode = element.Value.Trim();
            }
            else if (local.Equals("errordescription", StringComparison.OrdinalIgnoreCase))
            {
                response.ErrorDescription = element.Value.Trim();
            }
        }
        return response;
    }

    static InpasDcResponse ParseJson(string text)
    {
        var response = new InpasDcResponse();
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                // This TerminalException is not a JsonException, so it passes the catch below
                // unchanged.
                throw new TerminalException(TerminalException.Kind.Protocol, "Inpas DC: ответ не распознан (JSON)");
            }
            foreach (var property in root.EnumerateObject())
            {
                // NameEquals is an exact, case-sensitive match, unlike the case-insensitive names
                // of the XML path.
                if (property.NameEquals("errorcode"))
                {
                    response.ErrorCode = Scalar(property.Value)?.Trim();
                }
                else if (property.NameEquals("errordescription"))
                {
                    response.ErrorDescription = Scalar(property.Value)?.Trim();
                }
                else if (property.NameEquals("fields") && property.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in property.Value.EnumerateArray())
                    {
                        // An item is used only if it is an object with an integer id, given as a
                        // number or a string, and a value property; others are skipped and a
                        // repeated id overwrites the earlier one.
                        if (item.ValueKind == System.Text.Json.JsonValueKind.Object
                            && item.TryGetProperty("id", out var idElement)
                            && int.TryParse(Scalar(idElement), System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var id)
                            && item.TryGetProperty("value", out var valueElement))
                        {
                            // A value that is null, boolean, array or object becomes an empty
                            // string, which Field then reports as null.
                            var value = Scalar(valueElement) ?? string.Empty;
                            // Only the JSON literal true enables hex; the string "true" does not.
                            var hex = item.TryGetProperty("hex", out var hexElement) && hexElement.ValueKind == System.Text.Json.JsonValueKind.True;
                            response.Fields[id] = hex ? FromHex(value) : value;
                        }
                    }
                }
            }
        }
        catch (System.Text.Json.JsonException error)
        {
            throw new TerminalException(TerminalException.Kind.Protocol, "Inpas DC: ответ не распознан (JSON)", error);
        }
        return response;
    }

    /// <summary>
    /// Numbers keep their raw text, so 39 gives "39" but 39.0 gives "39.0", which the int.TryParse
    /// callers then reject.
    /// </summary>
    static string Scalar(System.Text.Json.JsonElement element)
    {
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => element.GetString(),
            System.Text.Json.JsonValueKind.Number => element.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// Hex-поля декодируются как windows-1251 (чек поля 90 — полный
    /// текст с кириллицей). Если hex не сходится — отдаём как пришло.
    /// </summary>
    static string FromHex(string hex)
    {
        // An empty or odd-length value is returned as received, untrimmed, e.g. "414"; four hex
        // digits give two bytes and so two windows-1251 characters.
        var trimmed = hex.Trim();
        if (trimmed.Length == 0 || trimmed.Length % 2 != 0)
        {
            return hex;
        }
        try
        {
            // Non-hex characters make FromHexString throw FormatException, which returns the
            // original text instead.
            return CyrillicEncoding.Cp1251.GetString(Convert.FromHexString(trimmed));
        }
        catch (FormatException)
        {
            return hex;
        }
    }

    /// <summary>
    /// Исход операции по полю 39 (статус); поле 15 — код ответа хоста.
    /// «Одобрено офлайн» (17) кассе недостаточно: такую оплату касса сама
    /// не подтверждает.
    /// </summary>
    public static TerminalResult ToResult(InpasDcResponse response, string provider, string configuredTerminalId)
    {
        // A service error outranks any fields that came with it.
        if (response.IsError)
        {
            throw ServiceError(response);
        }

        var statusCode = response.Field(FieldStatus);
        var hostCode = response.Field(FieldHostCode);
        var display = response.Field(FieldText);
        // The terminal's own id from field 27 is preferred; the configured id fills in when it is
        // absent.
        var terminalId = response.Field(FieldTerminalId) ?? configuredTerminalId;

        // A missing or non-numeric status is a protocol failure, not a decline.
        if (statusCode is null || !int.TryParse(statusCode, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var status))
        {
            throw new TerminalException(TerminalException.Kind.Protocol, "Inpas DC: в ответе нет статуса операции (поле 39)");
        }

        switch (status)
        {
            case StatusApproved:
                // The display text on approval is the host code, or the status code when the host
                // code is absent.
                return new TerminalResult(
                    provider: provider,
                    approved: true,
                    reference: response.Field(FieldRrn),
                    authCode: response.Field(FieldAuthCode),
                    maskedPan: MaskPan(response.Field(FieldPan)),
                    cardHolder: null,
                    receipt: DecodeReceipt(response.Field(FieldReceipt)),
                    terminalId: terminalId,
                    displayText: hostCode ?? statusCode,
                    declineReason: null);
            // Offline approval throws instead of returning a result, so the caller can record it
            // neither as paid nor as declined.
            case StatusApprovedOffline:
                throw new TerminalException(TerminalException.Kind.Protocol,
                    "Терминал одобрил операцию без связи с банком (статус 17). " +
                    "Касса такую оплату сама не подтверждает");
            case StatusUndefined:
                throw new TerminalException(TerminalException.Kind.Protocol,
                    "Терминал не определил исход операции (статус 0)");
            default:
                // The terminal's text from field 19 is preferred, then a built-in phrase, then
                // "статус N". Example: status 16 without field 19 and host code "05" gives
                // "отказано (код 05)" with decline code "05".
                var text = display ?? status switch
                {
                    StatusDeclined => "отказано",
                    StatusNoConnection => "нет связи с банком",
                    StatusInterrupted => "операция прервана",
                    StatusEmergencyCancel => "операция отменена терминалом",
                    _ => $"статус {status}"
                };
                if (hostCode is not null)
                {
                    text += $" (код {hostCode})";
                }
                return TerminalResult.Declined(provider, text, hostCode ?? statusCode, terminalId);
        }
    }

    static TerminalException ServiceError(InpasDcResponse response)
    {
        // The error code is trimmed again before matching; codes 1, 15, 17 and 0 map to Timeout,
        // 16 to Transport and 3 to Config.
        var description = string.IsNullOrWhiteSpace(response.ErrorDescription) ? null : response.ErrorDescription.Trim();
        var code = response.ErrorCode.Trim();
        return code switch
        {
            "16" => new TerminalException(TerminalException.Kind.Transport,
                "Терминал занят другой операцией — подождите несколько секунд и повторите"),
            "3" => new TerminalException(TerminalException.Kind.Config,
                "Inpas DC не принял запрос (ошибка 3)" + (description is null ? string.Empty : ": " + description)),
            "13" when description is not null && description.Contains("open device", StringComparison.OrdinalIgnoreCase) =>
                new TerminalException(TerminalException.Kind.Transport,
                    "Служба Inpas DC не смогла подключиться к терминалу — проверьте кабель и адрес терминала в настройках службы" +
                    (description is null ? string.Empty : ": " + description)),
            "1" => new TerminalException(TerminalException.Kind.Timeout,
                "Время операции на терминале вышло — гость не приложил карту или терминал не успел ответить"),
            "15" => new TerminalException(TerminalException.Kind.Timeout, "Обмен с терминалом прерван"),
            "17" => new TerminalException(TerminalException.Kind.Timeout,
                "Служба Inpas DC уже закрыла эту операцию — её результат на чеке терминала"),
            "0" => new TerminalException(TerminalException.Kind.Timeout,
                "Служба Inpas DC не смогла передать ответ терминала" + (description is null ? string.Empty : ": " + description)),
            _ => new TerminalException(TerminalException.Kind.Protocol,
                "Inpas DC: ошибка " + code + (description is null ? string.Empty : ": " + description))
        };
    }

    /// <summary>
    /// PCI DSS: в кассу номер карты идёт только замаскированным — первые шесть,
    /// звёздочки, последние четыре.
    /// </summary>
    internal static string MaskPan(string pan)
    {
        // Null in, null out.
        if (pan is null)
        {
            return null;
        }
        // Only spaces are removed; dashes or other separators make the digit check below fail.
        var digits = pan.Replace(" ", string.Empty, StringComparison.Ordinal);
        // Values shorter than 13 characters or containing any non-digit, such as an already masked
        // number, are returned as they are apart from the removed spaces.
        if (digits.Length < 13 || !digits.All(char.IsAsciiDigit))
        {
            return digits;
        }
        // Length minus 10 stars keeps the original length, e.g. 16 digits give six digits, six
        // stars, four digits.
        return digits[..6] + new string('*', digits.Length - 10) + digits[^4..];
    }

    /// <summary>
    /// Чек терминала (поле 90): текст, разбитый на блоки тегами вида
    /// <c>0X??^^</c>. Блоки собираем подряд через строку-разделитель.
    /// </summary>
    internal static string DecodeReceipt(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var blocks = new List<string>();
        var current = new System.Text.StringBuilder(raw.Length);
        // Each block has its line breaks unified to \n, is trimmed, loses one trailing "~" and is
        // kept only if text remains.
        void Flush()
        {
            var block = current.ToString().Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
            // Завершающая «~» блока в чек не идёт.
            if (block.EndsWith('~'))
            {
                block = block[..^1].TrimEnd();
            }
            if (block.Length > 0)
            {
                blocks.Add(block);
            }
            current.Clear();
        }

        for (var index = 0; index < raw.Length; index++)
        {
            // A tag closes the current block, so text before the first tag also forms a block.
            if (IsBlockTag(raw, index))
            {
                Flush();
                // Together with the loop's increment this skips all six tag characters.
                index += 5; // «0», «X», два шестнадцатеричных разряда, «^^»
                continue;
            }
            current.Append(raw[index]);
        }
        Flush();

        // With no non-empty blocks the receipt is null; otherwise the blocks are joined by a
        // dashed separator line.
        return blocks.Count == 0 ? null : string.Join("\n--------------------------------\n", blocks);
    }

    static bool IsBlockTag(string text, int at)
    {
        // at + 5 < text.Length requires the whole six-character tag, e.g. "0X1F^^", to lie inside
        // the string.
        return at + 5 < text.Length
               && text[at] == '0'
               && text[at + 1] is 'X' or 'x'
               && Uri.IsHexDigit(text[at + 2])
               && Uri.IsHexDigit(text[at + 3])
               && text[at + 4] == '^'
               && text[at + 5] == '^';
    }
}
