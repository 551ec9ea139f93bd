using System.Collections.Generic;
using System.Text.Json.Serialization;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Offline.Outbox;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Core.Serialization;

// Single source-generated JSON context. Every DTO serialized or deserialized by
// the application needs a [JsonSerializable(typeof(MyDto))] line below.

[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(DevicePairRequestDto))]
[JsonSerializable(typeof(DevicePairResponseDto))]
[JsonSerializable(typeof(BackendErrorDto))]

// Public menu (search + grid).
[JsonSerializable(typeof(MenuResponseDto))]
[JsonSerializable(typeof(MenuSectionDto))]
[JsonSerializable(typeof(CreateMenuSectionRequestDto))]

// /payment/settings envelope and the cached payment-settings list.
[JsonSerializable(typeof(PaymentSettingsResponseDto))]
[JsonSerializable(typeof(List<PaymentSettingDto>), TypeInfoPropertyName = "PaymentSettingsCache")]
[JsonSerializable(typeof(AcquiringSettingsDto))]

// Terminal meta envelope.
[JsonSerializable(typeof(TerminalMetaDto))]

// Tables + open orders; TableDraftsStore round-trips through TableDraftsFile.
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
[JsonSerializable(typeof(TableDraftsFile))]

// catalog cache
[JsonSerializable(typeof(MenuCatalogStore.CacheFile), TypeInfoPropertyName = "MenuCache")]

// shift status
[JsonSerializable(typeof(ShiftStore.Snapshot), TypeInfoPropertyName = "ShiftSnapshot")]
[JsonSerializable(typeof(SyncRequestDto))]
[JsonSerializable(typeof(SyncResponseDto))]
[JsonSerializable(typeof(HeartbeatRequestDto))]
[JsonSerializable(typeof(PublishDisplayStateRequestDto))]
[JsonSerializable(typeof(CustomerDisplaySnapshotDto))]
[JsonSerializable(typeof(CustomerDisplayStateDto))]
[JsonSerializable(typeof(CustomerDisplaySourcesResponseDto))]
[JsonSerializable(typeof(MenuBoardDto))]
[JsonSerializable(typeof(UpdateMenuBoardRequestDto))]

// outbox + settings + shift open/close
[JsonSerializable(typeof(OutboxFile))]

// User-overridable settings.
[JsonSerializable(typeof(AppSettings.Snapshot), TypeInfoPropertyName = "SettingsSnapshot")]
[JsonSerializable(typeof(ShiftEnvelopeDto))]
[JsonSerializable(typeof(ShiftResponseDto))]
[JsonSerializable(typeof(OpenShiftRequestDto))]
[JsonSerializable(typeof(CloseShiftRequestDto))]

// per-station device config
[JsonSerializable(typeof(DeviceConfigDto))]

// printer file stores (printers, printed-items, ticket-ledger, unfinished prints)
[JsonSerializable(typeof(PrintersFile))]
[JsonSerializable(typeof(PrintedItemsFile))]
[JsonSerializable(typeof(TicketLedgerFile))]
[JsonSerializable(typeof(UnfinishedPrintsFile))]


// store-expense module: suppliers, purchase orders, stock, supplies, write-offs,
// expense categories.
[JsonSerializable(typeof(StoreSuppliersResponseDto))]
[JsonSerializable(typeof(StoreSupplierDetailDto))]
[JsonSerializable(typeof(PurchaseOrdersResponseDto))]
[JsonSerializable(typeof(PurchaseOrderDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto.Item),
    TypeInfoPropertyName = "CreatePurchaseOrderItem")]
[JsonSerializable(typeof(List<CreatePurchaseOrderRequestDto.Item>),
    TypeInfoPropertyName = "CreatePurchaseOrderItems")]
[JsonSerializable(typeof(ReceivePurchaseOrderRequestDto))]
[JsonSerializable(typeof(List<StockItemDto>), TypeInfoPropertyName = "StockItems")]
[JsonSerializable(typeof(List<SupplyDto>), TypeInfoPropertyName = "Supplies")]
[JsonSerializable(typeof(SupplyDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto.Item),
    TypeInfoPropertyName = "CreateSupplyItem")]
[JsonSerializable(typeof(List<CreateSupplyRequestDto.Item>),
    TypeInfoPropertyName = "CreateSupplyItems")]
[JsonSerializable(typeof(WriteOffListDto))]
[JsonSerializable(typeof(WriteOffItemDto))]
[JsonSerializable(typeof(WriteOffStockRef))]
[JsonSerializable(typeof(CreateWriteOffRequestDto))]
[JsonSerializable(typeof(CreateWriteOffRequestDto.Item),
    TypeInfoPropertyName = "CreateWriteOffItem")]
[JsonSerializable(typeof(List<CreateWriteOffRequestDto.Item>),
    TypeInfoPropertyName = "CreateWriteOffItems")]
[JsonSerializable(typeof(List<ExpenseCategoryDto>), TypeInfoPropertyName = "ExpenseCategories")]

// Kassa expenses and the item-change journal.
[JsonSerializable(typeof(KassaExpenseListDto))]
[JsonSerializable(typeof(KassaExpenseDto))]
[JsonSerializable(typeof(CreateKassaExpenseRequestDto))]
[JsonSerializable(typeof(ItemChangeDto))]
[JsonSerializable(typeof(Dictionary<string, List<ItemChangeDto>>),
    TypeInfoPropertyName = "ItemChangeJournal")]

// api-key file.
[JsonSerializable(typeof(Dictionary<string, string>),
    TypeInfoPropertyName = "SecretsFile")]

// fiscal printer cloud integration.
[JsonSerializable(typeof(FiscalConfigDto))]
[JsonSerializable(typeof(FiscalConfigSnapshot))]
[JsonSerializable(typeof(FiscalIntent))]
[JsonSerializable(typeof(FiscalPayDto))]

// Fiscal document service — cashier-side fiscal-task inbox.
[JsonSerializable(typeof(FiscalDocumentRequestDto))]
[JsonSerializable(typeof(FiscalDocumentAckDto))]
[JsonSerializable(typeof(FiscalTasksResponseDto))]
[JsonSerializable(typeof(FiscalTaskIdsRequestDto))]
[JsonSerializable(typeof(FiscalTaskClaimResponseDto))]
[JsonSerializable(typeof(FiscalTaskReleaseRequestDto))]
[JsonSerializable(typeof(FiscalTaskReleaseResponseDto))]
internal sealed partial class AppJsonContext : JsonSerializerContext;
