using EldeVex.Core.Networking;
using EldeVex.Core.Networking.Dto;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests;

public class ApiClientTests
{
    [Theory]
    [InlineData(400, """{"code":"ORDER_COMPLETED","message":"Заказ уже оплачен"}""", ApiFailure.Rejected, "Заказ уже оплачен", "ORDER_COMPLETED", false)]
    [InlineData(403, """{"detail":"Нет права"}""", ApiFailure.Rejected, "Нет права", null, false)]
    [InlineData(404, "<html>not found</html>", ApiFailure.Rejected, "Сервер отклонил запрос (код 404)", null, false)]
    [InlineData(401, "", ApiFailure.Unauthorized, "Устройство не авторизовано — привяжите кассу заново", null, false)]
    [InlineData(503, """{"message":"maintenance"}""", ApiFailure.Server, "maintenance", null, true)]
    public Task Error_answers_map_status_and_body_into_the_exception(
        int status, string body, ApiFailure kind, string message, string? code, bool outage) => UiSession.RunAsync(async () =>
    {
        using var server = new TestServer { Answer = _ => TestServer.Json(status, body) };
        var ex = await Assert.ThrowsAsync<ApiException>(() => server.Client.GetAsync<OrderDto>("/api/cashier/orders/1/"));
        Assert.Equal((kind, status, message, code, outage), (ex.Kind, ex.Status, ex.Message, ex.Code, ex.IsOutage));
    });

    [Fact]
    public Task Unreachable_server_is_an_outage_without_status_and_marks_the_connection_offline() => UiSession.RunAsync(async () =>
    {
        using var server = new TestServer { Answer = TestServer.Unreachable };
        var ex = await Assert.ThrowsAsync<ApiException>(() => server.Client.GetAsync<OrderDto>("/api/cashier/orders/1/"));
        Assert.Equal((ApiFailure.Offline, (int?)null, true), (ex.Kind, ex.Status, ex.IsOutage));
        Assert.False(server.Net.IsOnlineNow);
    });

    [Fact]
    public Task Unauthorized_answer_raises_the_event_only_for_requests_sent_with_the_key() => UiSession.RunAsync(async () =>
    {
        using var server = new TestServer { Answer = _ => TestServer.Json(401, "") };
        var raised = 0;
        server.Client.Unauthorized += (_, _) => raised++;
        await Assert.ThrowsAsync<ApiException>(() => server.Client.GetAsync<OrderDto>("/x/"));
        await Assert.ThrowsAsync<ApiException>(() => server.Client.PostAsync<OrderDto>("/y/", null, authenticated: false));
        Assert.Equal(1, raised);
    });

    [Fact]
    public Task Success_body_is_read_with_snake_case_names_and_a_bad_body_is_a_decoding_failure() => UiSession.RunAsync(async () =>
    {
        using var server = new TestServer { Answer = _ => TestServer.Json(200, """{"order":{"id":"o1","is_paid":true}}""") };
        var envelope = await server.Client.GetAsync<OrderEnvelopeDto>("/x/");
        Assert.Equal(("o1", true), (envelope!.Order!.Id, envelope.Order.IsPaid));

        server.Answer = _ => TestServer.Json(200, "{not json");
        var ex = await Assert.ThrowsAsync<ApiException>(() => server.Client.GetAsync<OrderEnvelopeDto>("/x/"));
        Assert.Equal(ApiFailure.Decoding, ex.Kind);
    });
}
