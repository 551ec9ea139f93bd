using System.Collections.Generic;
using System.Text.Json.Serialization;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Offline.Outbox;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Core.Serialization;

// Source-generated JsonSerializerContext: System.Text.Json serializes these types
// without reflecting over their members.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true)]

// --- API response / request DTOs (Core/Networking/Dto) ---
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

// --- Disk cache / state files ---
[JsonSerializable(typeof(TableDraftsFile))]
[JsonSerializable(typeof(MenuCatalogStore.CacheFile), TypeInfoPropertyName = "MenuCache")]
[JsonSerializable(typeof(ShiftStore.Snapshot), TypeInfoPropertyName = "ShiftSnapshot")]
[JsonSerializable(typeof(OutboxFile))]
[JsonSerializable(typeof(AppSettings.Snapshot), TypeInfoPropertyName = "SettingsSnapshot")]
[JsonSerializable(typeof(PrintersFile))]
[JsonSerializable(typeof(PrintedItemsFile))]
[JsonSerializable(typeof(TicketLedgerFile))]
[JsonSerializable(typeof(UnfinishedPrintsFile))]
[JsonSerializable(typeof(Dictionary<string, List<ItemChangeDto>>), TypeInfoPropertyName = "ItemChangeJournal")]
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "SecretsFile")]

// --- Fiscal ---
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
internal sealed partial class AppJsonContext : JsonSerializerContext;
