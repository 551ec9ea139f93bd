using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Dto;
using static EldeVex.Core.Offline.Outbox;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;
using EldeVex.Services;

namespace EldeVex.Core.Serialization;

/// <summary>
/// Сгенерированный источник сериализации (source generator) для DTO
/// сети, outbox и локального состояния.
/// </summary>
[JsonSerializable(typeof(DevicePairRequestDto))]
[JsonSerializable(typeof(DevicePairResponseDto))]
[JsonSerializable(typeof(BackendErrorDto))]
[JsonSerializable(typeof(MenuResponseDto))]
[JsonSerializable(typeof(MenuSectionDto))]
[JsonSerializable(typeof(CreateMenuSectionRequestDto))]
[JsonSerializable(typeof(PaymentSettingsResponseDto))]
[JsonSerializable(typeof(List<PaymentSettingDto>), TypeInfoPropertyName = "PaymentSettingsCache")]
[JsonSerializable(typeof(AcquiringSettingsDto))]
[JsonSerializable(typeof(TerminalMetaDto))]
[JsonSerializable(typeof(TablesListResponseDto))]
[JsonSerializable(typeof(TableDto))]
[JsonSerializable(typeof(CreateTableRequestDto))]
[JsonSerializable(typeof(UpdateTableRequestDto))]
[JsonSerializable(typeof(OrderEnvelopeDto))]
[JsonSerializable(typeof(UpsertTableOrderRequestDto))]
[JsonSerializable(typeof(OrdersListResponseDto))]
[JsonSerializable(typeof(OrderDto))]
[JsonSerializable(typeof(PayOrderRequestDto))]
[JsonSerializable(typeof(TablePayResponseDto))]
[JsonSerializable(typeof(CancelOrderRequestDto))]
[JsonSerializable(typeof(MoveOrderRequestDto))]
[JsonSerializable(typeof(KitchenTicketsResponseDto))]
[JsonSerializable(typeof(KitchenTicketsFrameDto))]
[JsonSerializable(typeof(ClaimKitchenTicketsRequestDto))]
[JsonSerializable(typeof(ClaimKitchenTicketsResponseDto))]
[JsonSerializable(typeof(KitchenTicketIdsRequestDto))]
[JsonSerializable(typeof(SyncRequestDto))]
[JsonSerializable(typeof(SyncResponseDto))]
[JsonSerializable(typeof(HeartbeatRequestDto))]
// Вторичный экран покупателя.
[JsonSerializable(typeof(PublishDisplayStateRequestDto))]
[JsonSerializable(typeof(CustomerDisplaySnapshotDto))]
[JsonSerializable(typeof(CustomerDisplayStateDto))]
[JsonSerializable(typeof(CustomerDisplaySourcesResponseDto))]
[JsonSerializable(typeof(MenuBoardDto))]
[JsonSerializable(typeof(UpdateMenuBoardRequestDto))]
[JsonSerializable(typeof(ShiftEnvelopeDto))]
[JsonSerializable(typeof(ShiftResponseDto))]
[JsonSerializable(typeof(OpenShiftRequestDto))]
[JsonSerializable(typeof(CloseShiftRequestDto))]
[JsonSerializable(typeof(DeviceConfigDto))]
[JsonSerializable(typeof(StoreSuppliersResponseDto))]
[JsonSerializable(typeof(StoreSupplierDetailDto))]
[JsonSerializable(typeof(PurchaseOrdersResponseDto))]
[JsonSerializable(typeof(PurchaseOrderDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto.Item), TypeInfoPropertyName = "CreatePurchaseOrderItem")]
[JsonSerializable(typeof(List<CreatePurchaseOrderRequestDto.Item>), TypeInfoPropertyName = "CreatePurchaseOrderItems")]
[JsonSerializable(typeof(ReceivePurchaseOrderRequestDto))]
[JsonSerializable(typeof(List<StockItemDto>), TypeInfoPropertyName = "StockItems")]
[JsonSerializable(typeof(List<SupplyDto>), TypeInfoPropertyName = "Supplies")]
[JsonSerializable(typeof(SupplyDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto.Item), TypeInfoPropertyName = "CreateSupplyItem")]
[JsonSerializable(typeof(List<CreateSupplyRequestDto.Item>), TypeInfoPropertyName = "CreateSupplyItems")]
[JsonSerializable(typeof(WriteOffListDto))]
[JsonSerializable(typeof(WriteOffItemDto))]
[JsonSerializable(typeof(WriteOffStockRef))]
[JsonSerializable(typeof(CreateWriteOffRequestDto))]
[JsonSerializable(typeof(CreateWriteOffRequestDto.Item), TypeInfoPropertyName = "CreateWriteOffItem")]
[JsonSerializable(typeof(List<CreateWriteOffRequestDto.Item>), TypeInfoPropertyName = "CreateWriteOffItems")]
[JsonSerializable(typeof(List<ExpenseCategoryDto>), TypeInfoPropertyName = "ExpenseCategories")]
[JsonSerializable(typeof(KassaExpenseListDto))]
[JsonSerializable(typeof(KassaExpenseDto))]
[JsonSerializable(typeof(CreateKassaExpenseRequestDto))]
// Черновики столов (offline-first).
[JsonSerializable(typeof(TableDraftsFile))]
// Оффлайн-кэш меню.
[JsonSerializable(typeof(MenuCatalogStore.CacheFile), TypeInfoPropertyName = "MenuCache")]
// Снимок состояния смены.
[JsonSerializable(typeof(ShiftStore.Snapshot), TypeInfoPropertyName = "ShiftSnapshot")]
[JsonSerializable(typeof(OutboxFile))]
[JsonSerializable(typeof(AppSettings.Snapshot), TypeInfoPropertyName = "SettingsSnapshot")]
[JsonSerializable(typeof(PrintersFile))]
[JsonSerializable(typeof(PrintedItemsFile))]
[JsonSerializable(typeof(TicketLedgerFile))]
[JsonSerializable(typeof(UnfinishedPrintsFile))]
[JsonSerializable(typeof(Dictionary<string, List<ItemChangeDto>>), TypeInfoPropertyName = "ItemChangeJournal")]
[JsonSerializable(typeof(ItemChangeDto))]
[JsonSerializable(typeof(HttpTableService.TablesFile), TypeInfoPropertyName = "TablesCache")]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "SecretsFile")]
// Фискальный слой: настройки, снимок настроек на чеке, намерение.
[JsonSerializable(typeof(FiscalConfigDto))]
[JsonSerializable(typeof(FiscalConfigSnapshot))]
[JsonSerializable(typeof(FiscalIntent))]
[JsonSerializable(typeof(FiscalPayDto))]
[JsonSerializable(typeof(FiscalDocumentRequestDto))]
[JsonSerializable(typeof(FiscalDocumentAckDto))]
[JsonSerializable(typeof(FiscalTasksResponseDto))]
[JsonSerializable(typeof(FiscalTaskIdsRequestDto))]
[JsonSerializable(typeof(FiscalTaskClaimResponseDto))]
[JsonSerializable(typeof(FiscalTaskReleaseRequestDto))]
[JsonSerializable(typeof(FiscalTaskReleaseResponseDto))]
internal sealed partial class AppJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Options for AOT-safe JSON round-trip: non-indented by default, with an
    /// optional escaping encoder supplied by the caller.
    /// </summary>
    public static JsonSerializerOptions CreateOptions(bool indented = false, JavaScriptEncoder? encoder = null)
    {
        // The first two settings repeat the JsonSourceGenerationOptions attribute on this class,
        // so options built here read and write exactly like the context's own defaults. Null
        // properties are left out when writing, and property names match regardless of case when
        // reading. Dropping either setting here would make output or cache loading differ
        // depending on which path a caller uses.
        var options = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            WriteIndented = indented,
            TypeInfoResolver = Default,
        };
        if (encoder is not null)
        {
            // The encoder is assigned only when one was given, so an explicit null never replaces
            // the default encoder.
            options.Encoder = encoder;
        }
        // Every call returns a new instance with no shared state between callers. System.Text.Json
        // locks an options instance against changes once it has been used to serialize or
        // deserialize, so any adjustment must happen before that first use. Callers that serialize
        // often can keep the returned instance, because rebuilding it on every call discards the
        // metadata already cached in it.
        return options;
    }
}
