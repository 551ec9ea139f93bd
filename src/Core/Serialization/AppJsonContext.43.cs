/*
 * Declares the compile-time JSON metadata that System.Text.Json uses to read and write the app's
 * data without runtime reflection. One context covers backend request and response bodies, the
 * fiscal task exchange, and the local files for the outbox, drafts, menu cache, shift snapshot,
 * settings, printers, print ledgers and secrets. Callers pass a generated property such as
 * AppJsonContext.Default.OrderDto, or the context itself, to JsonSerializer. Types reachable
 * through properties of the listed types also get metadata. A type with no metadata of its own,
 * and not reachable that way, has no entry in this context, so it must be added to the list before
 * it can be serialized through it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Offline.Outbox;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Core.Serialization;

// The generator creates one static JsonTypeInfo property per entry, named after the type unless
// TypeInfoPropertyName overrides it. The overrides keep names distinct:
// CreatePurchaseOrderRequestDto.Item, CreateSupplyRequestDto.Item and
// CreateWriteOffRequestDto.Item share the simple name Item, and generic lists and dictionaries get
// readable names such as StockItems. Renaming an override renames the generated property, so every
// caller using it must change too. The metadata is keyed by type, not by purpose:
// Dictionary<string, string> is registered once as SecretsFile, so any other payload of that type
// gets the same metadata and the same options. PropertyNameCaseInsensitive lets "orderId" and
// "OrderId" both bind on read. WhenWritingNull leaves null properties out of the output, so every
// file and request this context writes omits them.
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
// ── Kassa: закупки ────────────────────────────────────────────
[JsonSerializable(typeof(StoreSuppliersResponseDto))]
[JsonSerializable(typeof(StoreSupplierDetailDto))]
[JsonSerializable(typeof(PurchaseOrdersResponseDto))]
[JsonSerializable(typeof(PurchaseOrderDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto.Item), TypeInfoPropertyName = "CreatePurchaseOrderItem")]
[JsonSerializable(typeof(List<CreatePurchaseOrderRequestDto.Item>), TypeInfoPropertyName = "CreatePurchaseOrderItems")]
[JsonSerializable(typeof(ReceivePurchaseOrderRequestDto))]
[JsonSerializable(typeof(List<StockItemDto>), TypeInfoPropertyName = "StockItems")]
// ── Kassa: поставки ─────────────────────────────────────────
[JsonSerializable(typeof(List<SupplyDto>), TypeInfoPropertyName = "Supplies")]
[JsonSerializable(typeof(SupplyDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto.Item), TypeInfoPropertyName = "CreateSupplyItem")]
[JsonSerializable(typeof(List<CreateSupplyRequestDto.Item>), TypeInfoPropertyName = "CreateSupplyItems")]
// ── Kassa: списания ─────────────────────────────────────────
[JsonSerializable(typeof(WriteOffListDto))]
[JsonSerializable(typeof(WriteOffItemDto))]
[JsonSerializable(typeof(WriteOffStockRef))]
[JsonSerializable(typeof(CreateWriteOffRequestDto))]
[JsonSerializable(typeof(CreateWriteOffRequestDto.Item), TypeInfoPropertyName = "CreateWriteOffItem")]
[JsonSerializable(typeof(List<CreateWriteOffRequestDto.Item>), TypeInfoPropertyName = "CreateWriteOffItems")]
// ── Kassa: расходы кассы ────────────────────────────────────
[JsonSerializable(typeof(List<ExpenseCategoryDto>), TypeInfoPropertyName = "ExpenseCategories")]
[JsonSerializable(typeof(KassaExpenseListDto))]
[JsonSerializable(typeof(KassaExpenseDto))]
[JsonSerializable(typeof(CreateKassaExpenseRequestDto))]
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
[JsonSerializable(typeof(FiscalConfigDto))]
[JsonSerializable(typeof(FiscalConfigSnapshot))]
[JsonSerializable(typeof(Fiscal.FiscalIntent))]

[JsonSerializable(typeof(FiscalPayDto))]
[JsonSerializable(typeof(FiscalDocumentRequestDto))]
[JsonSerializable(typeof(FiscalDocumentAckDto))]
[JsonSerializable(typeof(FiscalTasksResponseDto))]
[JsonSerializable(typeof(FiscalTaskIdsRequestDto))]
[JsonSerializable(typeof(FiscalTaskClaimResponseDto))]
[JsonSerializable(typeof(FiscalTaskReleaseRequestDto))]
[JsonSerializable(typeof(FiscalTaskReleaseResponseDto))]
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
internal sealed partial class AppJsonContext : JsonSerializerContext;
