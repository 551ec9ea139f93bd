using EldeVex.Core.Networking.Dto;

namespace EldeVex.Core.Offline;

/// <summary>Ответ сервера на операцию очереди: заказ после неё, если сервер его вернул.</summary>
public sealed record OutboxResult(OrderDto? Order);
