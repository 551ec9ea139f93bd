using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EldeVex.Core.Networking.Dto;

/// <summary>
/// Конфиг устройства (<c>/config</c>): включённые разделы, права кассира («shift.open»,
/// «shift.close», «expenses.edit», «fiscal.skip», …), эквайринг, меню-табло и фискальные
/// настройки. Permissions = null — права не пришли.
/// </summary>
public sealed record DeviceConfigDto
{
    [JsonPropertyName("supplier_store_enabled")] public bool SupplierStoreEnabled { get; init; }
    [JsonPropertyName("hide_revenue")]           public bool? HideRevenue { get; init; }
    [JsonPropertyName("billing_notice")]         public BillingNoticeDto? BillingNotice { get; init; }
    [JsonPropertyName("permissions")]            public List<string>? Permissions { get; init; }
    [JsonPropertyName("kassa_expenses")]         public bool? KassaExpenses { get; init; }
    [JsonPropertyName("acquiring")]              public AcquiringSettingsDto? Acquiring { get; init; }
    [JsonPropertyName("menu_board")]             public MenuBoardDto? MenuBoard { get; init; }
    [JsonPropertyName("fiscal")]                 public FiscalConfigDto? Fiscal { get; init; }
}
