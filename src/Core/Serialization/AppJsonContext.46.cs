using System.Text.Json.Serialization;
using EldeVex.Core.Fiscal;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Offline;
using EldeVex.Core.Offline.Outbox;
using EldeVex.Core.Printing;
using EldeVex.Core.Services;

namespace EldeVex.Core.Serialization;

/// Cashier JSON serialization context (source-generated). Every wire-facing and local-file
/// (de)serialization goes through these pre-generated contracts.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    PropertyNameCaseInsensitive = true)]

// ---------------------------------------------------------
// 1. Network DTOs
// ---------------------------------------------------------
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.DevicePairRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.DevicePairResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.BackendErrorDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.MenuResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.MenuSectionDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreateMenuSectionRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.PaymentSettingsResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<EldeVex.Core.Networking.Dto.PaymentSettingDto>), TypeInfoPropertyName = "PaymentSettingsCache")]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.AcquiringSettingsDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.TerminalMetaDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.TablesListResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.TableDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreateTableRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.UpdateTableRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.OrderEnvelopeDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.UpsertTableOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.OrdersListResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.OrderDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.PayOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CancelOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.MoveOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.KitchenTicketsResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.KitchenTicketsFrameDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.ClaimKitchenTicketsRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.ClaimKitchenTicketsResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.KitchenTicketIdsRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.SyncRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.SyncResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.HeartbeatRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.PublishDisplayStateRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CustomerDisplaySnapshotDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CustomerDisplayStateDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CustomerDisplaySourcesResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.MenuBoardDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.UpdateMenuBoardRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.ShiftEnvelopeDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.ShiftResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.OpenShiftRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CloseShiftRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.DeviceConfigDto))]

// ---------------------------------------------------------
// 2. Supply / Inventory DTOs
// ---------------------------------------------------------
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.StoreSuppliersResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.StoreSupplierDetailDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.PurchaseOrdersResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.PurchaseOrderDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreatePurchaseOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreatePurchaseOrderRequestDto.Item), TypeInfoPropertyName = "CreatePurchaseOrderItem")]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<EldeVex.Core.Networking.Dto.CreatePurchaseOrderRequestDto.Item>), TypeInfoPropertyName = "CreatePurchaseOrderItems")]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.ReceivePurchaseOrderRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<EldeVex.Core.Networking.Dto.StockItemDto>), TypeInfoPropertyName = "StockItems")]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<EldeVex.Core.Networking.Dto.SupplyDto>), TypeInfoPropertyName = "Supplies")]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.SupplyDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreateSupplyRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreateSupplyRequestDto.Item), TypeInfoPropertyName = "CreateSupplyItem")]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<EldeVex.Core.Networking.Dto.CreateSupplyRequestDto.Item>), TypeInfoPropertyName = "CreateSupplyItems")]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.WriteOffListDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.WriteOffItemDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.WriteOffStockRef))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreateWriteOffRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreateWriteOffRequestDto.Item), TypeInfoPropertyName = "CreateWriteOffItem")]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<EldeVex.Core.Networking.Dto.CreateWriteOffRequestDto.Item>), TypeInfoPropertyName = "CreateWriteOffItems")]

// ---------------------------------------------------------
// 3. Kassa (Cash Register / P&L) DTOs
// ---------------------------------------------------------
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<EldeVex.Core.Networking.Dto.ExpenseCategoryDto>), TypeInfoPropertyName = "ExpenseCategories")]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.KassaExpenseListDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.KassaExpenseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.CreateKassaExpenseRequestDto))]

// ---------------------------------------------------------
// 4. Local Offline Data & Cache Storage
// ---------------------------------------------------------
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Services.TableDraftsFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Services.MenuCatalogStore.CacheFile), TypeInfoPropertyName = "MenuCache")]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Services.ShiftStore.Snapshot), TypeInfoPropertyName = "ShiftSnapshot")]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Offline.Outbox.OutboxFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Services.AppSettings.Snapshot), TypeInfoPropertyName = "SettingsSnapshot")]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Printing.PrintersFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Printing.PrintedItemsFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Printing.TicketLedgerFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Printing.UnfinishedPrintsFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<EldeVex.Core.Networking.Dto.ItemChangeDto>>), TypeInfoPropertyName = "ItemChangeJournal")]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, string>), TypeInfoPropertyName = "SecretsFile")]


// ---------------------------------------------------------
// 5. Fiscal Bridge Payload
// ---------------------------------------------------------
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalConfigDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalConfigSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Fiscal.FiscalIntent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalPayDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalDocumentRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalDocumentAckDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTasksResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTaskIdsRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTaskClaimResponseDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTaskReleaseRequestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EldeVex.Core.Networking.Dto.FiscalTaskReleaseResponseDto))]
internal sealed partial class AppJsonContext : System.Text.Json.Serialization.JsonSerializerContext { }
