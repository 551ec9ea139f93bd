/*
 * Declares the single System.Text.Json source-generated serialization context for network DTOs,
 * warehouse and expense data, on-disk store files and fiscal records. The generator fills in the
 * partial class with one JsonTypeInfo property per listed type, so serialization works without
 * runtime reflection. Any type serialized through this context, including each distinct List or
 * Dictionary shape, needs its own JsonSerializable entry here. The options attribute applies to
 * every listed type alike. So network payloads and locally persisted files share the same naming
 * and null-handling rules, and a changed option affects both what is sent and what is read back
 * from disk.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Serialization;

// PropertyNameCaseInsensitive only affects reading: a JSON key such as "tableId" or "TableId"
// binds to the same property. WhenWritingNull only affects writing: null properties are left out,
// so a reader sees a missing key rather than an explicit null. TypeInfoPropertyName sets the name
// of the generated property. This keeps names unique where the defaults would clash or be unclear.
// For example, CreatePurchaseOrderRequestDto.Item, CreateSupplyRequestDto.Item and
// CreateWriteOffRequestDto.Item all share the simple name Item, so they are given
// CreatePurchaseOrderItem, CreateSupplyItem and CreateWriteOffItem.
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
// ── Склад ──
[JsonSerializable(typeof(StoreSuppliersResponseDto))]
[JsonSerializable(typeof(StoreSupplierDetailDto))]
[JsonSerializable(typeof(PurchaseOrdersResponseDto))]
[JsonSerializable(typeof(PurchaseOrderDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto.Item), TypeInfoPropertyName = "CreatePurchaseOrderItem")]
[JsonSerializable(typeof(List<CreatePurchaseOrderRequestDto.Item>), TypeInfoPropertyName = "CreatePurchaseOrderItems")]
[JsonSerializable(typeof(ReceivePurchaseOrderRequestDto))]
// offline-кэш закупочных данных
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
// Файловые сторы: конверты и JSON-типы без рефлексии — иначе при AOT-публикации
// сериализация этих файлов (чек-лента, кэш заказов/меню, смена) молча падает.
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
// Фискализация — конфигурация/снапшоты/intent/документы персистятся на диск;
// без этих SourceGen-метаданных AOT-публикация падает на их сериализации.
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
internal sealed partial class AppJsonContext : JsonSerializerContext;
