using System.Collections.Generic;
using System.Text.Json.Serialization;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Serialization;
using EldeVex.Core.Services;

namespace EldeVex.Core.Serialization;

// AOT-сборка не допускает рефлекс-сериализацию (JsonSerializer.Serialize без контекста), поэтому
// к каждому типу из сетевых/файловых сериализаций должен быть подключён JsonSerializerContext.
// Регистрация стоит здесь, не в AppHttpClient: AppCmdClient пишет в тот же pipe и использует
// тот же контекст. Перечислять все DTO не нужно — типы из RootObject-графов подтягиваются
// автоматически, как и раньше под рефлекс-сборкой.
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNameCaseInsensitive = true)]
// — DTO, приходящие с сервера в ответах POST /api/v1/devices/pair и POST /api/v1/cashier/settings.
[JsonSerializable(typeof(DevicePairRequestDto))]
[JsonSerializable(typeof(DevicePairResponseDto))]
// — типизация ошибок сервера (тело ответа на 4xx/5xx).
[JsonSerializable(typeof(BackendErrorDto))]
// — меню (GET/POST/PUT /api/v1/menu, загрузка фото AppHttpClient.UploadImageAsync,
//   AppCmdClient: redirectPrintRule уходит в `ingredients_json`).
[JsonSerializable(typeof(MenuResponseDto))]
[JsonSerializable(typeof(MenuSectionDto))]
[JsonSerializable(typeof(CreateMenuSectionRequestDto))]
// — настройки оплаты (GET /api/v1/cashier/settings, AppHttpClient.GetCashierSettingsAsync).
[JsonSerializable(typeof(PaymentSettingsResponseDto))]
[JsonSerializable(typeof(List<PaymentSettingDto>), TypeInfoPropertyName = "PaymentSettingsCache")]
[JsonSerializable(typeof(AcquiringSettingsDto))]
// — метаданные терминала из GET /api/v1/admin/staff (deviceId → { description }).
[JsonSerializable(typeof(TerminalMetaDto))]
// — столы и активные заказы (TablesWindow + Offline: таблицы читаются/пишутся напрямую
//   через HttpClient минуя MainWindow.ApiDo, на случай offline нужны FromJsonNode/ToJsonNode
//   для сборки/применения сохранённого заказа — JsonNode внутри OrderDto-подобных моделей).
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
// — POS ↔ KDS (kitchen.routes.mjs): WaiterPage.tryLoadServerOrder/collectTicketsToSend/
//   tryRestoreSentTicket/sendItemsToServer + Offline OrderSyncService.DrainAsync/FetchAsync.
[JsonSerializable(typeof(KitchenTicketsResponseDto))]
[JsonSerializable(typeof(KitchenTicketsFrameDto))]
[JsonSerializable(typeof(ClaimKitchenTicketsRequestDto))]
[JsonSerializable(typeof(ClaimKitchenTicketsResponseDto))]
[JsonSerializable(typeof(KitchenTicketIdsRequestDto))]
// — синхронизация офлайн-мутаций (ресторан/фискальные) — OfflineSyncService.PushChangesAsync
//   ходит напрямую через HttpClient, минуя MainWindow.ApiDo (как таблицы/предчеки).
[JsonSerializable(typeof(SyncRequestDto))]
[JsonSerializable(typeof(SyncResponseDto))]
[JsonSerializable(typeof(HeartbeatRequestDto))]
// — табло покупателя (CustomerDisplayPublisher + DisplayProtocol).
[JsonSerializable(typeof(PublishDisplayStateRequestDto))]
[JsonSerializable(typeof(CustomerDisplaySnapshotDto))]
[JsonSerializable(typeof(CustomerDisplayStateDto))]
[JsonSerializable(typeof(CustomerDisplaySourcesResponseDto))]
[JsonSerializable(typeof(MenuBoardDto))]
[JsonSerializable(typeof(UpdateMenuBoardRequestDto))]
// — смена кассира (GET/POST/PATCH /api/v1/shifts), см. Core/Services/ShiftService.cs.
[JsonSerializable(typeof(ShiftEnvelopeDto))]
[JsonSerializable(typeof(ShiftResponseDto))]
[JsonSerializable(typeof(OpenShiftRequestDto))]
[JsonSerializable(typeof(CloseShiftRequestDto))]
// — поставки (приём/списание) и расходы кассы, см. Core/Services/InventoryService.cs и
//   ExpenseService.cs; иконка фото товара грузится напрямую через HttpClient (как
//   OrderEditorDialog.DownloadMenuImageAsync), без ApiDo — нужны сырые Stream-параметры.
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
// — файловые форматы (см. вызывы .SaveAsync/.LoadAsync в Core/Services и Core/Offline).
// MenuCatalogStore.CacheFile — сложная модель (vs `List<PaymentSettingDto>` выше, который
// давно в контексте под именем PaymentSettingsCache): пишется/читается в Documents/POS.
[JsonSerializable(typeof(TableDraftsFile))]
[JsonSerializable(typeof(MenuCatalogStore.CacheFile), TypeInfoPropertyName = "MenuCache")]
// Снапшот смены, сохраняемый ShiftStore (`Documents/POS/shift.json`).
[JsonSerializable(typeof(ShiftStore.Snapshot), TypeInfoPropertyName = "ShiftSnapshot")]
// outbox.json — очередь ресторанных мутаций офлайн-режима.
[JsonSerializable(typeof(Offline.Outbox.OutboxFile))]
// settings.json — AppSettings.Snapshot.
[JsonSerializable(typeof(AppSettings.Snapshot), TypeInfoPropertyName = "SettingsSnapshot")]
// printers.json — PrintersFile с коллекцией PrinterConfig; ticket-state.json — учёт песочных
// часов при печати (printed_items.json / ticket_ledger.json в Printing/TicketLedger.cs +
// uf_*print по ticket_id в Core/Printing/TicketLedger.cs).
[JsonSerializable(typeof(Printing.PrintersFile))]
[JsonSerializable(typeof(Printing.PrintedItemsFile))]
[JsonSerializable(typeof(Printing.TicketLedgerFile))]
[JsonSerializable(typeof(Printing.UnfinishedPrintsFile))]
// POST /api/v1/orders/full (UpsertTableOrderRequestDto.ItemChanges) + кэш журнала на
// таблицу из Core/Offline/ItemChangeJournalCache.cs (отдельный файл в TableDraftsStore
// рядом с черновиком — без этого в AOT-сборке рефлекс-сериализация журнала упадёт
// на исходящем POST /api/v1/orders/full).
[JsonSerializable(typeof(Dictionary<string, List<ItemChangeDto>>), TypeInfoPropertyName = "ItemChangeJournal")]
// secrets.json — секреты фискального сервиса Koiter (AppHttpClient.SecretsFile в Core/Fiscal).
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "SecretsFile")]
// Фискализация (LAN-клиент Koiter, docs/koiter-windows/ROADMAP.md): конфиг (GET /api/v1/fiscal/config
// + снапшот fiscal_config.json), очередь фискальных документов (POST /api/v1/fiscal/document +
// fiscal_intents.json), журнал результатов и «забиратор» закупок/инвентаризаций
// (download/remove/lease — ПРЕДПРОДАЖА.md, docs/koiter-windows/integration-playbook.md §6/§7).
[JsonSerializable(typeof(FiscalConfigDto))]
[JsonSerializable(typeof(FiscalConfigSnapshot))]
[JsonSerializable(typeof(Core.Fiscal.FiscalIntent))]
[JsonSerializable(typeof(FiscalPayDto))]
[JsonSerializable(typeof(FiscalDocumentRequestDto))]
[JsonSerializable(typeof(FiscalDocumentAckDto))]
[JsonSerializable(typeof(FiscalTasksResponseDto))]
[JsonSerializable(typeof(FiscalTaskIdsRequestDto))]
// Claim-ответ — объект (claimed/lease_sec/tasks), его читают GET /api/v1/fiscal/tasks/print-claim
// с response-типом AppJsonContext.FiscalTaskClaimResponseDto (FiscalTaskManager.ClaimAsync).
[JsonSerializable(typeof(FiscalTaskClaimResponseDto))]
// POST /api/v1/fiscal/tasks/release-print — body {ids, reason}, ?include=posted-late.
[JsonSerializable(typeof(FiscalTaskReleaseRequestDto))]
// ответ release-print: {ok, released, reason, items}.
[JsonSerializable(typeof(FiscalTaskReleaseResponseDto))]
internal sealed partial class AppJsonContext : JsonSerializerContext
{
}
