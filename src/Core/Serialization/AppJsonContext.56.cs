/*
 * Declares a System.Text.Json source-generated serializer context that covers backend request and
 * response DTOs along with the file shapes of local caches, printer state, the offline outbox,
 * settings and fiscal data. At compile time the source generator completes the partial class with
 * one JsonTypeInfo property for each listed type. A type that is not listed gets no generated
 * metadata from this context. Adding a new DTO or stored file shape therefore needs its own
 * JsonSerializable line here, and the options above the list apply to every entry.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Serialization;

// When writing, a null property is left out entirely instead of being written as null. When
// reading, names match regardless of case, so "orderId" and "OrderId" fill the same member.
// TypeInfoPropertyName sets the name of the generated property. This keeps the three nested Item
// types distinct, since they share one simple name, and gives lists and dictionaries short names
// such as StockItems or SecretsFile. Renaming one of these changes the property that callers
// reference.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true)]

// Device pairing
[JsonSerializable(typeof(DevicePairRequestDto))]
[JsonSerializable(typeof(DevicePairResponseDto))]
[JsonSerializable(typeof(BackendErrorDto))]

// Menu
[JsonSerializable(typeof(MenuResponseDto))]
[JsonSerializable(typeof(MenuSectionDto))]
[JsonSerializable(typeof(CreateMenuSectionRequestDto))]

// Payment + terminal meta
[JsonSerializable(typeof(PaymentSettingsResponseDto))]
[JsonSerializable(typeof(List<PaymentSettingDto>), TypeInfoPropertyName = "PaymentSettingsCache")]
[JsonSerializable(typeof(AcquiringSettingsDto))]
[JsonSerializable(typeof(TerminalMetaDto))]

// Tables + Orders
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

// Kitchen
[JsonSerializable(typeof(KitchenTicketsResponseDto))]
[JsonSerializable(typeof(KitchenTicketsFrameDto))]
[JsonSerializable(typeof(ClaimKitchenTicketsRequestDto))]
[JsonSerializable(typeof(ClaimKitchenTicketsResponseDto))]
[JsonSerializable(typeof(KitchenTicketIdsRequestDto))]

// Sync
[JsonSerializable(typeof(SyncRequestDto))]
[JsonSerializable(typeof(SyncResponseDto))]
[JsonSerializable(typeof(HeartbeatRequestDto))]

// Customer display
[JsonSerializable(typeof(PublishDisplayStateRequestDto))]
[JsonSerializable(typeof(CustomerDisplaySnapshotDto))]
[JsonSerializable(typeof(CustomerDisplayStateDto))]
[JsonSerializable(typeof(CustomerDisplaySourcesResponseDto))]

// Menu board
[JsonSerializable(typeof(MenuBoardDto))]
[JsonSerializable(typeof(UpdateMenuBoardRequestDto))]

// Shifts
[JsonSerializable(typeof(ShiftEnvelopeDto))]
[JsonSerializable(typeof(ShiftResponseDto))]
[JsonSerializable(typeof(OpenShiftRequestDto))]
[JsonSerializable(typeof(CloseShiftRequestDto))]

// Device config
[JsonSerializable(typeof(DeviceConfigDto))]

// Suppliers + purchase orders
[JsonSerializable(typeof(StoreSuppliersResponseDto))]
[JsonSerializable(typeof(StoreSupplierDetailDto))]
[JsonSerializable(typeof(PurchaseOrdersResponseDto))]
[JsonSerializable(typeof(PurchaseOrderDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto.Item), TypeInfoPropertyName = "CreatePurchaseOrderItem")]
[JsonSerializable(typeof(List<CreatePurchaseOrderRequestDto.Item>), TypeInfoPropertyName = "CreatePurchaseOrderItems")]
[JsonSerializable(typeof(ReceivePurchaseOrderRequestDto))]

// Stock
[JsonSerializable(typeof(List<StockItemDto>), TypeInfoPropertyName = "StockItems")]

// Supplies
[JsonSerializable(typeof(List<SupplyDto>), TypeInfoPropertyName = "Supplies")]
[JsonSerializable(typeof(SupplyDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto.Item), TypeInfoPropertyName = "CreateSupplyItem")]
[JsonSerializable(typeof(List<CreateSupplyRequestDto.Item>), TypeInfoPropertyName = "CreateSupplyItems")]

// Write-offs
[JsonSerializable(typeof(WriteOffListDto))]
[JsonSerializable(typeof(WriteOffItemDto))]
[JsonSerializable(typeof(WriteOffStockRef))]
[JsonSerializable(typeof(CreateWriteOffRequestDto))]
[JsonSerializable(typeof(CreateWriteOffRequestDto.Item), TypeInfoPropertyName = "CreateWriteOffItem")]
[JsonSerializable(typeof(List<CreateWriteOffRequestDto.Item>), TypeInfoPropertyName = "CreateWriteOffItems")]

// Expense categories + cash register expenses
[JsonSerializable(typeof(List<ExpenseCategoryDto>), TypeInfoPropertyName = "ExpenseCategories")]
[JsonSerializable(typeof(KassaExpenseListDto))]
[JsonSerializable(typeof(KassaExpenseDto))]
[JsonSerializable(typeof(CreateKassaExpenseRequestDto))]

// Local storage caches
[JsonSerializable(typeof(EldeVex.Core.Services.TableDraftsFile))]
[JsonSerializable(typeof(EldeVex.Core.Services.MenuCatalogStore.CacheFile), TypeInfoPropertyName = "MenuCache")]
[JsonSerializable(typeof(EldeVex.Core.Services.ShiftStore.Snapshot), TypeInfoPropertyName = "ShiftSnapshot")]
[JsonSerializable(typeof(EldeVex.Core.Offline.Outbox.OutboxFile))]
[JsonSerializable(typeof(EldeVex.Core.Services.AppSettings.Snapshot), TypeInfoPropertyName = "SettingsSnapshot")]
[JsonSerializable(typeof(EldeVex.Core.Printing.PrintersFile))]
[JsonSerializable(typeof(EldeVex.Core.Printing.PrintedItemsFile))]
[JsonSerializable(typeof(EldeVex.Core.Printing.TicketLedgerFile))]
[JsonSerializable(typeof(EldeVex.Core.Printing.UnfinishedPrintsFile))]
[JsonSerializable(typeof(Dictionary<string, List<ItemChangeDto>>), TypeInfoPropertyName = "ItemChangeJournal")]
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "SecretsFile")]

// Fiscal
[JsonSerializable(typeof(FiscalConfigDto))]
[JsonSerializable(typeof(FiscalConfigSnapshot))]
[JsonSerializable(typeof(EldeVex.Core.Fiscal.FiscalIntent))]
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
}
