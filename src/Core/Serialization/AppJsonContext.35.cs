using System.Collections.Generic;
using System.Text.Json.Serialization;
using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Serialization;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the DTOs exchanged with the
/// backend and for the files persisted locally (cache, settings, printing, offline outbox).
///
/// Generic list and dictionary shapes are registered explicitly with their own
/// <c>TypeInfoPropertyName</c>, because the source generator does not produce
/// metadata for a collection just because its element type is registered.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true)]
// Networking DTOs (HTTP/WS payloads).
[JsonSerializable(typeof(DevicePairRequestDto))]
[JsonSerializable(typeof(DevicePairResponseDto))]
[JsonSerializable(typeof(BackendErrorDto))]
[JsonSerializable(typeof(MenuResponseDto))]
[JsonSerializable(typeof(MenuSectionDto))]
[JsonSerializable(typeof(CreateMenuSectionRequestDto))]
[JsonSerializable(typeof(PaymentSettingsResponseDto))]
[JsonSerializable(typeof(List<PaymentSettingDto>), TypeInfoPropertyName = "PaymentSettingsCache")]
[JsonSerializable(typeof(AcquiringSettingsDto))]
// Tables
[JsonSerializable(typeof(TerminalMetaDto))]
[JsonSerializable(typeof(TablesListResponseDto))]
[JsonSerializable(typeof(TableDto))]
[JsonSerializable(typeof(CreateTableRequestDto))]
[JsonSerializable(typeof(UpdateTableRequestDto))]
// Orders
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
// Catalog / sync
[JsonSerializable(typeof(SyncRequestDto))]
[JsonSerializable(typeof(SyncResponseDto))]
[JsonSerializable(typeof(HeartbeatRequestDto))]
// Customer display
[JsonSerializable(typeof(PublishDisplayStateRequestDto))]
[JsonSerializable(typeof(CustomerDisplaySnapshotDto))]
[JsonSerializable(typeof(CustomerDisplayStateDto))]
[JsonSerializable(typeof(CustomerDisplaySourcesResponseDto))]
[JsonSerializable(typeof(MenuBoardDto))]
[JsonSerializable(typeof(UpdateMenuBoardRequestDto))]
// Shift / Z-report
[JsonSerializable(typeof(ShiftEnvelopeDto))]
[JsonSerializable(typeof(ShiftResponseDto))]
[JsonSerializable(typeof(OpenShiftRequestDto))]
[JsonSerializable(typeof(CloseShiftRequestDto))]
// Device config
[JsonSerializable(typeof(DeviceConfigDto))]
// Склад: Suppliers / Purchase Orders
[JsonSerializable(typeof(StoreSuppliersResponseDto))]
[JsonSerializable(typeof(StoreSupplierDetailDto))]
[JsonSerializable(typeof(PurchaseOrdersResponseDto))]
[JsonSerializable(typeof(PurchaseOrderDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto))]
[JsonSerializable(typeof(CreatePurchaseOrderRequestDto.Item), TypeInfoPropertyName = "CreatePurchaseOrderItem")]
[JsonSerializable(typeof(List<CreatePurchaseOrderRequestDto.Item>), TypeInfoPropertyName = "CreatePurchaseOrderItems")]
[JsonSerializable(typeof(ReceivePurchaseOrderRequestDto))]
// Stock catalog
[JsonSerializable(typeof(List<StockItemDto>), TypeInfoPropertyName = "StockItems")]
[JsonSerializable(typeof(List<SupplyDto>), TypeInfoPropertyName = "Supplies")]
// Supplies (ИП: расход сырья из кассы)
[JsonSerializable(typeof(SupplyDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto))]
[JsonSerializable(typeof(CreateSupplyRequestDto.Item), TypeInfoPropertyName = "CreateSupplyItem")]
[JsonSerializable(typeof(List<CreateSupplyRequestDto.Item>), TypeInfoPropertyName = "CreateSupplyItems")]
// Write-offs (расход сырья со склада)
[JsonSerializable(typeof(WriteOffListDto))]
[JsonSerializable(typeof(WriteOffItemDto))]
[JsonSerializable(typeof(WriteOffStockRef))]
[JsonSerializable(typeof(CreateWriteOffRequestDto))]
[JsonSerializable(typeof(CreateWriteOffRequestDto.Item), TypeInfoPropertyName = "CreateWriteOffItem")]
[JsonSerializable(typeof(List<CreateWriteOffRequestDto.Item>), TypeInfoPropertyName = "CreateWriteOffItems")]
// Расходы кассы (операционные расходы магазина)
[JsonSerializable(typeof(List<ExpenseCategoryDto>), TypeInfoPropertyName = "ExpenseCategories")]
[JsonSerializable(typeof(KassaExpenseListDto))]
[JsonSerializable(typeof(KassaExpenseDto))]
[JsonSerializable(typeof(CreateKassaExpenseRequestDto))]
// Persistence DTOs (cache + offline outbox).
[JsonSerializable(typeof(EldeVex.Core.Services.TableDraftsFile))]
[JsonSerializable(typeof(EldeVex.Core.Services.MenuCatalogStore.CacheFile), TypeInfoPropertyName = "MenuCache")]
[JsonSerializable(typeof(EldeVex.Core.Services.ShiftStore.Snapshot), TypeInfoPropertyName = "ShiftSnapshot")]
[JsonSerializable(typeof(EldeVex.Core.Offline.Outbox.OutboxFile))]
[JsonSerializable(typeof(EldeVex.Core.Services.AppSettings.Snapshot), TypeInfoPropertyName = "SettingsSnapshot")]
[JsonSerializable(typeof(EldeVex.Core.Printing.PrintersFile))]
[JsonSerializable(typeof(EldeVex.Core.Printing.PrintedItemsFile))]
[JsonSerializable(typeof(EldeVex.Core.Printing.TicketLedgerFile))]
[JsonSerializable(typeof(EldeVex.Core.Printing.UnfinishedPrintsFile))]
[JsonSerializable(typeof(Dictionary<string, List<EldeVex.Core.Networking.Dto.ItemChangeDto>>), TypeInfoPropertyName = "ItemChangeJournal")]
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "SecretsFile")]
// Fiscal (AF offline receipt queue)
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalConfigDto))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalConfigSnapshot))]
[JsonSerializable(typeof(EldeVex.Core.Fiscal.FiscalIntent))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalPayDto))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalDocumentRequestDto))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalDocumentAckDto))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTasksResponseDto))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTaskIdsRequestDto))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTaskClaimResponseDto))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTaskReleaseRequestDto))]
[JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTaskReleaseResponseDto))]
internal sealed partial class AppJsonContext : JsonSerializerContext;
