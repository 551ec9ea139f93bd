using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Тело <c>POST /api/fiscal/device/tasks/release</c>.
///
/// Снимает явный claim с fiscal tasks. Backend вернёт releasedTaskIds —
/// те, что ещё принадлежали вызывающему deviceId.
///
/// ids: 1..200 (тот же размер что и у rc claim'а).
/// problem: опциональный код причины («drawer_empty», «unsupported_payment_type», …),
/// для оператора в диагностике.
/// </summary>
public sealed record FiscalTaskReleaseRequestDto
{
    /// <summary>
    /// The required modifier forces every initializer to set Ids. Keep the list at 1..200 entries.
    /// </summary>
    [JsonPropertyName("ids")]     public required List<string> Ids { get; init; }
    [JsonPropertyName("problem")] public string? Problem { get; init; }
    /// <summary>
    /// Регистрационный номер ККТ. Опциональный — backend без него работает как раньше
    /// (cross-check по primary dev_X).
    /// </summary>
    [JsonPropertyName("rc")]      public string? Rc { get; init; }
    /// <summary>
    /// Through AppJsonContext, null fields are omitted, so an unset Burn sends no key rather than
    /// false.
    /// </summary>
    [JsonPropertyName("burn")]    public bool? Burn { get; init; }
}
