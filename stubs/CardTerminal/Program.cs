// Stand-in for the INPAS DualConnector ("DC1000SB") card terminal service, as
// src/Core/Acquiring/AcquiringTerminalFactory.cs (InpasDcCodec) builds its requests and parses its
// replies. The class that carries them (src/Core/Acquiring/InpasDualConnectorTerminal.cs) POSTs the
// windows-1251 XML request over HTTP to the service address and hands the reply's body with its
// Content-Type charset to InpasDcCodec.Parse(body, charset). The stand-in therefore answers an
// HTTP/1.1 POST on any path (body: the windows-1251 XML request, Content-Length framing) with the
// XML reply as text/xml; charset=windows-1251. A connection that starts straight
// with the XML ('<') instead of a request line is answered the same way without HTTP: the request
// ends at </request>, the reply is the bare XML, then the connection is closed.
//
// Usage: dotnet run --project stubs/CardTerminal -- [--port 9015] [--delay-ms 300] [--tid 00012345]

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EldeVex.Stubs.CardTerminal;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var port = 9015;
        var delayMs = 300;
        var terminalId = "00012345";
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--port" when int.TryParse(value, out var p) && p is > 0 and <= 65535: port = p; i++; break;
                case "--delay-ms" when int.TryParse(value, out var d) && d >= 0: delayMs = d; i++; break;
                case "--tid" when !string.IsNullOrWhiteSpace(value): terminalId = value; i++; break;
                default:
                    Console.Error.WriteLine("usage: CardTerminal [--port N] [--delay-ms MS] [--tid TERMINAL_ID]");
                    return 2;
            }
        }

        var terminal = new DcTerminal(terminalId, TimeSpan.FromMilliseconds(delayMs));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"card terminal stand-in: listening on 127.0.0.1:{port} (HTTP POST or bare XML), terminal {terminalId}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => new DcConnection(client, terminal).ServeAsync());
        }
    }
}

/// <summary>One connection: one request, one reply, then close.</summary>
public sealed class DcConnection(TcpClient client, DcTerminal terminal)
{
    private const int MaxRequestBytes = 256 * 1024;

    private readonly TcpClient _client = client;
    private readonly DcTerminal _terminal = terminal;
    private readonly MemoryStream _input = new();

    public async Task ServeAsync()
    {
        using (_client)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var stream = _client.GetStream();
                var first = await ReadUntilAsync(stream, StartsAnswerable, timeout.Token);
                var bare = first.SkipWhile(b => b is (byte)' ' or (byte)'\r' or (byte)'\n' or (byte)'\t' or 0xEF or 0xBB or 0xBF)
                    .FirstOrDefault() == (byte)'<';
                if (bare)
                {
                    var xml = await ReadUntilAsync(stream, data => IndexOf(data, "</request>") >= 0, timeout.Token);
                    await stream.WriteAsync(await _terminal.HandleAsync(xml), timeout.Token);
                    return;
                }

                await ServeHttpAsync(stream, timeout.Token);
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or InvalidDataException)
            {
                Console.WriteLine($"card terminal stand-in: connection dropped: {e.Message}");
            }
        }
    }

    private async Task ServeHttpAsync(NetworkStream stream, CancellationToken ct)
    {
        var data = await ReadUntilAsync(stream, d => IndexOf(d, "\r\n\r\n") >= 0, ct);
        var headEnd = IndexOf(data, "\r\n\r\n");
        var head = Encoding.Latin1.GetString(data, 0, headEnd).Split("\r\n");
        var requestLine = head[0].Split(' ');
        var length = 0;
        foreach (var line in head.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("content-length", StringComparison.OrdinalIgnoreCase)
                && !int.TryParse(line[(colon + 1)..].Trim(), out length))
                length = -1;
        }

        if (requestLine.Length < 3 || requestLine[0] != "POST" || length is < 0 or > MaxRequestBytes)
        {
            await WriteHttpAsync(stream, "405 Method Not Allowed", "text/plain; charset=utf-8",
                Encoding.UTF8.GetBytes("POST the DC request XML\n"), ct);
            return;
        }

        var bodyStart = headEnd + 4;
        data = await ReadUntilAsync(stream, d => d.Length - bodyStart >= length, ct);
        var reply = await _terminal.HandleAsync(data[bodyStart..(bodyStart + length)]);
        await WriteHttpAsync(stream, "200 OK", "text/xml; charset=windows-1251", reply, ct);
    }

    private static async Task WriteHttpAsync(NetworkStream stream, string status, string contentType, byte[] body,
        CancellationToken ct)
    {
        var head = Encoding.Latin1.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head.Concat(body).ToArray(), ct);
    }

    /// <summary>Enough bytes to tell bare XML from an HTTP request line.</summary>
    private static bool StartsAnswerable(byte[] data) =>
        data.Any(b => b is (byte)'<' or (byte)'\n') || data.Length >= 8;

    /// <summary>Reads until <paramref name="done"/> holds for everything read so far.</summary>
    private async Task<byte[]> ReadUntilAsync(NetworkStream stream, Func<byte[], bool> done, CancellationToken ct)
    {
        var buffer = new byte[8192];
        while (!done(_input.ToArray()))
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0)
                throw new InvalidDataException("peer closed before the request was complete");
            if (_input.Length + read > MaxRequestBytes)
                throw new InvalidDataException("request too large");
            _input.Write(buffer, 0, read);
        }

        return _input.ToArray();
    }

    private static int IndexOf(byte[] data, string ascii) =>
        data.AsSpan().IndexOf(Encoding.ASCII.GetBytes(ascii));
}
