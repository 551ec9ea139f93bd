/*
 * Tests the offline outbox against a local TestServer. Open builds an Outbox over the shift,
 * table, order and sync APIs, keeps its queue file in the server's folder and loads it.
 * QueueOrderThenMove queues an order upsert and then a move of the same local order, and
 * FlushAndSettleAsync flushes and then waits for the events posted to the UI thread. The tests
 * check three things: the queue survives a restart and replays in order, a refused upsert takes
 * its dependent move to the failed list, and a newer upsert can replace a queued one only while it
 * is last.
 */
using Avalonia.Threading;
using EldeVex.Core.Networking.Dto;
using EldeVex.Core.Networking.Endpoints;
using EldeVex.Core.Offline;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests;

public class OutboxTests
{
    /// <summary>
    /// Load runs right after construction, so a second Open over the same folder reads whatever an
    /// earlier instance wrote with FlushToDiskAsync, since both instances use the same outbox.json
    /// path.
    /// </summary>
    private static Outbox Open(TestServer server)
    {
        var outbox = new Outbox(new ShiftsApi(server.Client), new TablesApi(server.Client), new OrdersApi(server.Client),
            server.Net, Path.Combine(server.Folder, "outbox.json"), new SyncApi(server.Client));
        outbox.Load();
        return outbox;
    }

    /// <summary>
    /// Both operations share OrderClientRequestId local-1 and the move holds no server order id, so
    /// replaying the move depends on the upsert's answer: the restart test expects the move at
    /// /orders/srv-1/move/ after the upsert returned id srv-1.
    /// </summary>
    private static (OutboxOperation Upsert, OutboxOperation Move) QueueOrderThenMove(Outbox outbox)
    {
        var upsert = new OutboxOperation
        {
            Kind = OutboxKind.UpsertOrder, Title = "Стол 1", TableId = "t1", TableKey = "k1",
            OrderClientRequestId = "local-1", Upsert = new UpsertTableOrderRequestDto { ClientRequestId = "local-1" },
        };
        var move = new OutboxOperation
        {
            Kind = OutboxKind.MoveOrder, Title = "Стол 1 → 2", TableId = "t1", TableKey = "k1",
            TargetTableId = "t2", TargetTableKey = "k2", OrderClientRequestId = "local-1",
        };
        // The upsert is queued first so that the move follows the order it creates.
        outbox.Enqueue(upsert);
        outbox.Enqueue(move);
        return (upsert, move);
    }

    /// <summary>
    /// Flushes, then waits for the events the flush posted to the UI thread (posts run in order;
    /// UiThread.Post would run this one at once, as the test is on the UI thread).
    /// </summary>
    private static async Task FlushAndSettleAsync(Outbox outbox)
    {
        await outbox.FlushAsync();
        var settled = new TaskCompletionSource();
        Dispatcher.UIThread.Post(() => settled.TrySetResult());
        // The ten-second WaitAsync turns a post that never runs into a TimeoutException instead of
        // a hung test.
        await settled.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public Task Queue_survives_a_restart_and_replays_in_order_with_the_same_keys() => UiSession.RunAsync(async () =>
    {
        // With every answer Unreachable, the first flush can apply neither operation, so both stay
        // pending, as the count of two asserts.
        using var server = new TestServer { Answer = TestServer.Unreachable };
        OutboxOperation upsert, move;
        using (var first = Open(server))
        {
            (upsert, move) = QueueOrderThenMove(first);
            await first.FlushAsync();
            Assert.Equal(2, first.Pending.Count());
            // The queue is written to disk before the first instance is disposed, so the second
            // instance loads both operations from the file.
            await first.FlushToDiskAsync();
        }

        // From here every request gets 200 with order id srv-1. Clearing the log drops the failed
        // attempts, so the assertion below sees only the replay.
        server.Answer = _ => TestServer.Json(200, """{"order":{"id":"srv-1"}}""");
        server.Requests.Clear();
        using var second = Open(server);
        // Ids survive the reload in queue order, and the requests below carry them as their keys,
        // so a replay after a restart reuses the keys of the first attempts.
        Assert.Equal([upsert.Id, move.Id], second.Pending.Select(op => op.Id));
        var applied = new List<OutboxKind>();
        second.Applied += (op, _) => applied.Add(op.Kind);

        await FlushAndSettleAsync(second);

        // The move's path holds srv-1, the id returned for the upsert, so the move adopts its
        // order's server id before it is sent.
        Assert.Equal(
            [("POST", "/api/cashier/tables/t1/order/", upsert.Id), ("POST", "/api/cashier/orders/srv-1/move/", move.Id)],
            server.Requests.Select(r => (r.Method, r.Path, r.Key)));
        Assert.Equal([OutboxKind.UpsertOrder, OutboxKind.MoveOrder], applied);
        Assert.False(second.HasPending);
    });

    [Fact]
    public Task A_refused_operation_leaves_the_queue_for_the_failed_list_and_the_next_one_still_goes() => UiSession.RunAsync(async () =>
    {
        using var server = new TestServer { Answer = TestServer.Unreachable };
        using var outbox = Open(server);
        var (upsert, move) = QueueOrderThenMove(outbox);
        var rejected = new List<string>();
        outbox.Rejected += op => rejected.Add(op.Id);
        // Only the upsert's path ends in /order/, so the upsert gets 409 with a message and any
        // other request would get 200.
        server.Answer = request => request.RequestUri!.AbsolutePath.EndsWith("/order/")
            ? TestServer.Json(409, """{"message":"Стол занят"}""")
            : TestServer.Json(200, "{}");

        await FlushAndSettleAsync(outbox);

        // The move of an order the server never saved is refused too, without a request.
        Assert.Equal([upsert.Id, move.Id], rejected);
        Assert.Equal([upsert.Id, move.Id], outbox.Failed.Select(op => op.Id));
        // LastError holds the message field of the 409 body.
        Assert.Equal("Стол занят", outbox.Failed[0].LastError);
        Assert.False(outbox.HasPending);
    });

    [Fact]
    public void A_newer_snapshot_replaces_the_queued_one_only_while_it_is_the_orders_last_operation() => UiSession.Run(() =>
    {
        using var server = new TestServer { Answer = TestServer.Unreachable };
        // The network is marked as failed before the outbox opens, so the operations queued below
        // stay pending, as the count of two shows.
        server.Net.ReportFailure("тест");
        using var outbox = Open(server);
        var snapshot = new OutboxOperation { Kind = OutboxKind.UpsertOrder, OrderClientRequestId = "local-1", TableKey = "k1" };
        outbox.Enqueue(snapshot);

        // Replacing succeeds while the upsert is the last operation for local-1, and nothing is
        // added: with the move, the count below is still two.
        Assert.True(outbox.TryReplaceUpsert(new OutboxOperation { Kind = OutboxKind.UpsertOrder, OrderClientRequestId = "local-1" }));
        outbox.Enqueue(new OutboxOperation { Kind = OutboxKind.MoveOrder, OrderClientRequestId = "local-1", TableKey = "k1" });
        // Once a move for local-1 follows the upsert, replacing is refused and the refused
        // snapshot is not appended either.
        Assert.False(outbox.TryReplaceUpsert(new OutboxOperation { Kind = OutboxKind.UpsertOrder, OrderClientRequestId = "local-1" }));
        Assert.Equal(2, outbox.Pending.Count());
        // The queued move carries TableKey k1, so table k1 still reports pending work.
        Assert.True(outbox.HasPendingFor("k1"));
    });
}
