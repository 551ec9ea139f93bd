/*
 * Registers with the System.Text.Json source generator every type the app serializes: backend
 * request and response DTOs, local cache and persistence files, settings snapshots, the secrets
 * bag and fiscal intents. At compile time the generator emits serialization metadata into the
 * other half of the partial AppJsonContext for each listed type. Callers pass that metadata to
 * JsonSerializer instead of relying on runtime reflection. A type missing from the list has no
 * metadata here, so serializing it through this context fails. For that reason, each new DTO, such
 * as the fiscal release request and response, needs its own attribute line. Generic collections
 * and nested types are given a TypeInfoPropertyName so their generated property names don't
 * collide; the three nested Item types would all default to the same name.
 */
using System.Collections.Generic;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Offline.Outbox;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Core.Serialization;

// These options apply to every listed type. WhenWritingNull drops null-valued properties from the
// output. For example, a FiscalTaskReleaseRequestDto with Ids set to one id and Problem, Rc and
// Burn left null is written as only the ids property, so optional fields are omitted rather than
// sent as null. Non-nullable value types are still written: ReleasedCount of 0 appears as 0.
// PropertyNameCaseInsensitive only affects reading, so an incoming "ReleasedTaskIds" or
// "releasedtaskids" still binds to the property mapped by JsonPropertyName. Output keeps the exact
// names given in those attributes.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true)]

// Pairing
[System.Text.Json.Serialization.JsonSerializable(typeof(DevicePairRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DevicePairResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BackendErrorDto))]

// Menu (Phase 1)
[System.Text.Json.Serialization.JsonSerializable(typeof(MenuResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MenuSectionDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateMenuSectionRequestDto))]

// Payment settings (Phase A) + legacy acquiring (Phase C)
[System.Text.Json.Serialization.JsonSerializable(typeof(PaymentSettingsResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<PaymentSettingDto>), TypeInfoPropertyName = "PaymentSettingsCache")]
[System.Text.Json.Serialization.JsonSerializable(typeof(AcquiringSettingsDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TerminalMetaDto))]

// Waiters (Phase B)
[System.Text.Json.Serialization.JsonSerializable(typeof(TablesListResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TableDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateTableRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UpdateTableRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OrderEnvelopeDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UpsertTableOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OrdersListResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OrderDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PayOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CancelOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MoveOrderRequestDto))]

// Kitchen printing via waiter app (Phase 1)
[System.Text.Json.Serialization.JsonSerializable(typeof(KitchenTicketsResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KitchenTicketsFrameDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClaimKitchenTicketsRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClaimKitchenTicketsResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KitchenTicketIdsRequestDto))]

// Sync (Phase 1)
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SyncResponseDto))]

// Heartbeat
[System.Text.Json.Serialization.JsonSerializable(typeof(HeartbeatRequestDto))]

// Customer Display (Phase 1 + per-clientId snapshots)
[System.Text.Json.Serialization.JsonSerializable(typeof(PublishDisplayStateRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CustomerDisplaySnapshotDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CustomerDisplayStateDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CustomerDisplaySourcesResponseDto))]

// Menu boards (Phase A) — динамические эмодзи-доски
[System.Text.Json.Serialization.JsonSerializable(typeof(MenuBoardDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UpdateMenuBoardRequestDto))]

// Shift reports (Phase A)
[System.Text.Json.Serialization.JsonSerializable(typeof(ShiftEnvelopeDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ShiftResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OpenShiftRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CloseShiftRequestDto))]

// Device config (printScreenId, alias) — phase 2 device-config sync
[System.Text.Json.Serialization.JsonSerializable(typeof(DeviceConfigDto))]

// Kassa module — suppliers/PO/supplies/write-off/expenses
[System.Text.Json.Serialization.JsonSerializable(typeof(StoreSuppliersResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StoreSupplierDetailDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PurchaseOrdersResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PurchaseOrderDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreatePurchaseOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreatePurchaseOrderRequestDto.Item), TypeInfoPropertyName = "CreatePurchaseOrderItem")]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<CreatePurchaseOrderRequestDto.Item>), TypeInfoPropertyName = "CreatePurchaseOrderItems")]
[System.Text.Json.Serialization.JsonSerializable(typeof(ReceivePurchaseOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<StockItemDto>), TypeInfoPropertyName = "StockItems")]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<SupplyDto>), TypeInfoPropertyName = "Supplies")]
[System.Text.Json.Serialization.JsonSerializable(typeof(SupplyDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateSupplyRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateSupplyRequestDto.Item), TypeInfoPropertyName = "CreateSupplyItem")]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<CreateSupplyRequestDto.Item>), TypeInfoPropertyName = "CreateSupplyItems")]
[System.Text.Json.Serialization.JsonSerializable(typeof(WriteOffListDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WriteOffItemDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WriteOffStockRef))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateWriteOffRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateWriteOffRequestDto.Item), TypeInfoPropertyName = "CreateWriteOffItem")]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<CreateWriteOffRequestDto.Item>), TypeInfoPropertyName = "CreateWriteOffItems")]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ExpenseCategoryDto>), TypeInfoPropertyName = "ExpenseCategories")]
[System.Text.Json.Serialization.JsonSerializable(typeof(KassaExpenseListDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KassaExpenseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateKassaExpenseRequestDto))]

// Phase 2 cache file format
[System.Text.Json.Serialization.JsonSerializable(typeof(TableDraftsFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MenuCatalogStore.CacheFile), TypeInfoPropertyName = "MenuCache")]
[System.Text.Json.Serialization.JsonSerializable(typeof(ShiftStore.Snapshot), TypeInfoPropertyName = "ShiftSnapshot")]
[System.Text.Json.Serialization.JsonSerializable(typeof(OutboxFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AppSettings.Snapshot), TypeInfoPropertyName = "SettingsSnapshot")]

// Phase 4 — Print subsystem persistence
[System.Text.Json.Serialization.JsonSerializable(typeof(PrintersFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PrintedItemsFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TicketLedgerFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UnfinishedPrintsFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, List<ItemChangeDto>>), TypeInfoPropertyName = "ItemChangeJournal")]

// Secrets file (DPAPI-encrypted device.json) — bag of key/value strings.
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "SecretsFile")]
// Fiscal (per-terminal ККТ настройки + WAL intents)
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalConfigDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalConfigSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalIntent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalPayDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalDocumentRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalDocumentAckDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalTasksResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalTaskIdsRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalTaskClaimResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalTaskReleaseRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FiscalTaskReleaseResponseDto))]
internal sealed partial class AppJsonContext
    : System.Text.Json.Serialization.JsonSerializerContext;
