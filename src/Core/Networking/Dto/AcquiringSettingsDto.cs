using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Настройка эквайринга заведения: провайдер терминала («inpas», «sber», «arcus», «sbp_qr»,
/// «manual», «none») и данные для подключения к нему.
/// </summary>
public sealed record AcquiringSettingsDto
{
    /// <summary>Ручной терминал: сумму кассир вводит на терминале сам.</summary>
    public static AcquiringSettingsDto Manual { get; } = new() { Provider = "manual" };

    [JsonPropertyName("provider")]    public string? Provider { get; init; }
    /// <summary>Адрес службы терминала (для INPAS — служба DualConnector), null — адрес по умолчанию.</summary>
    [JsonPropertyName("service_url")] public string? ServiceUrl { get; init; }
    /// <summary>Сколько секунд ждать исхода операции на терминале; null — по умолчанию.</summary>
    [JsonPropertyName("timeout_sec")] public int? TimeoutSec { get; init; }
    [JsonPropertyName("terminal")]    public TerminalMetaDto? Terminal { get; init; }

    /// <summary>Провайдер без пробелов по краям и в нижнем регистре; пустой — "".</summary>
    [JsonIgnore]
    public string NormalizedProvider => Provider?.Trim().ToLowerInvariant() ?? string.Empty;
}
