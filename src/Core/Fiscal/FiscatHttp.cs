/*
 * Sends one JSON POST over a fresh TCP connection and parses the HTTP/1.1 reply by hand. PostAsync
 * connects through ConnectAsync, then writes headers and payload as one buffer under a write
 * timeout. It hands a buffered Reader to ReadResponseAsync, with one deadline for the whole
 * response. ReadResponseAsync skips 1xx replies, reads headers, chooses chunked, Content-Length or
 * read-to-close framing, and gunzips when asked. Bodies are capped at MaxBodyBytes, lines at
 * MaxLineBytes and distinct header names at MaxHeaders. Transport and parse failures surface as
 * ExchangeException, which records whether sending had begun, while caller cancellation passes
 * through unwrapped.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EldeVex.Core.Fiscal;

/// <summary>
/// HTTP/1.1 для ФР: JSON POST и JSON ответ, одно соединение на запрос.
/// Свои таймауты на соединение, на отправку запроса и на весь ответ целиком.
///
/// Тело ответа ограничено <see cref="MaxBodyBytes"/> байт.
///
/// При сбое важно знать, <b>ушёл ли запрос к ФР</b> (<see cref="ExchangeException.
/// RequestStarted"/>): после отправки чек мог быть пробит, и повторять запрос нельзя.
/// </summary>
static class FiscatHttp
{
    /// <summary>Потолок тела ответа ФР.</summary>
    internal const int MaxBodyBytes = 1024 * 1024;

    // Потолки на разбор строк и заголовков ответа.
    private const int MaxLineBytes = 16 * 1024;
    /// <summary>
    /// MaxLineBytes bounds every status, header, chunk-size, terminator and trailer line read by
    /// Reader.LineAsync; MaxHeaders bounds distinct header names, not header lines.
    /// </summary>
    private const int MaxHeaders = 200;

    /// <summary>Один POST с JSON-телом, провал — <see cref="ExchangeException"/>.</summary>
    public static async Task<Response> PostAsync(string host, int port, string hostHeader,
        string path, byte[] payload,
        TimeSpan connectTimeout, TimeSpan writeTimeout, TimeSpan responseTimeout,
        CancellationToken ct)
    {
        // Флаг ставится перед отправкой: после него запрос мог дойти до ФР, и
        // повторять его самим нельзя.
        var requestStarted = false;
        // NoDelay disables Nagle batching for the single combined write; the using disposes the
        // socket only after the response is fully read, because the stream below does not own it.
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true,
        };
        try
        {
            // Connecting happens before requestStarted is set, so a refused connection or connect
            // timeout reports RequestStarted false.
            await ConnectAsync(socket, host, port, connectTimeout, ct).ConfigureAwait(false);

            await using var stream = new NetworkStream(socket, ownsSocket: false);

            // Connection: close lets the reader treat the end of stream as the end of the body
            // when neither Transfer-Encoding nor Content-Length is present; identity is requested,
            // yet gzip is still decoded later.
            var head = Encoding.Latin1.GetBytes(
                $"POST {path} HTTP/1.1\r\n" +
                $"Host: {hostHeader}\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                "Content-Length: " + payload.Length.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                "Accept: application/json\r\n" +
                "Accept-Encoding: identity\r\n" +
                "Connection: close\r\n\r\n");
            // Заголовки и тело уходят одним куском.
            var request = new byte[head.Length + payload.Length];
            // One buffer means one WriteAsync call, with no window between sending headers and
            // sending body.
            head.CopyTo(request, 0);
            payload.CopyTo(request, head.Length);
            using (var writeGuard = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The write timeout is separate from the response deadline created below, so a
                // slow send does not eat into the time left for reading.
                writeGuard.CancelAfter(Clamp(writeTimeout));
                // Set before the write, not after, so that a write which fails part way still
                // reports that the request may have reached the peer.
                requestStarted = true;
                try
                {
                    await stream.WriteAsync(request, writeGuard.Token).ConfigureAwait(false);
                    await stream.FlushAsync(writeGuard.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The filter passes caller cancellation through untouched; only the write
                    // timer turns into TimeoutException, which the IOException catch below then
                    // wraps with RequestStarted true.
                    throw new TimeoutException("ФР не принял запрос вовремя");
                }
            }

            // Весь ответ целиком — свой потолок.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers every read of the response, including interim 1xx replies and
            // trailers, not each read separately.
            deadline.CancelAfter(Clamp(responseTimeout));
            // Reader gets both tokens so it can tell an expired deadline from cancellation by the
            // caller.
            return await ReadResponseAsync(new Reader(stream, deadline.Token, ct))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is, so callers never see it wrapped in
            // ExchangeException.
            throw;
        }
        catch (IOException exception)
        {
            // TimeoutException, ProtocolException and EndOfStreamException all derive from
            // IOException, so they also end here and reach the caller as ExchangeException.Error.
            throw new ExchangeException(requestStarted, exception);
        }
        catch (SocketException exception)
        {
            // Socket errors are wrapped in IOException, as is ObjectDisposedException below, so
            // Error is always an IOException.
            throw new ExchangeException(requestStarted, new IOException(exception.Message, exception));
        }
        catch (ObjectDisposedException exception)
        {
            throw new ExchangeException(requestStarted, new IOException("соединение закрыто", exception));
        }
    }

    /// <summary>
    /// Соединение с ФР за отведённое время. Адрес IPv6 может быть в квадратных скобках.
    /// </summary>
    private static async Task ConnectAsync(
        Socket socket, string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source fires on whichever comes first, caller cancellation or the connect
        // timeout.
        using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        guard.CancelAfter(Clamp(timeout));
        // "[::1]" becomes "::1"; a bare IPv6 literal or a host name passes through unchanged.
        var unbracketed = host.StartsWith('[') && host.EndsWith(']')
            ? host[1..^1]
            : host;
        try
        {
            // Literal addresses connect directly; anything else goes through the host-name
            // overload, which resolves the name.
            if (IPAddress.TryParse(unbracketed, out var address))
            {
                await socket.ConnectAsync(new IPEndPoint(address, port), guard.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                await socket.ConnectAsync(unbracketed, port, guard.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The seconds are rounded with a floor of 1: 0.4 s shows as 1, 2.6 s as 3.
            throw new TimeoutException(
                "нет соединения за " + Math.Max(1, (int)Math.Round(timeout.TotalSeconds))
                    .ToString(CultureInfo.InvariantCulture) + " с");
        }
    }

    /// <summary>
    /// Body holds the bytes after framing is removed and gzip is decoded.
    /// </summary>
    internal sealed record Response(int Status, byte[] Body);

    /// <summary>Ответ ФР не получен или оборван; <see cref="RequestStarted"/> — начал ли уходить запрос.</summary>
    internal sealed class ExchangeException(bool requestStarted, Exception error) : IOException(error.Message, error)
    {
        public bool RequestStarted { get; } = requestStarted;

        /// <summary>
        /// Error is the same object passed to the base constructor as the inner exception.
        /// </summary>
        public Exception Error { get; } = error;
    }

    /// <summary>Таймаут обмена с ФР.</summary>
    internal sealed class TimeoutException(string message) : IOException(message);

    /// <summary>Ответ ФР не по HTTP.</summary>
    internal sealed class ProtocolException(string message) : IOException(message);

    /// <summary>
    /// Поток оборвался посреди строки; <see cref="Text"/> — то, что успели прочитать.
    /// </summary>
    private sealed class BrokenLineException(string text) : EndOfStreamException(
        "ФР оборвал ответ посреди строки")
    {
        /// <summary>
        /// ReadResponseAsync inspects this partial text to decide whether a cut-off status line was
        /// still heading towards "HTTP/".
        /// </summary>
        public string Text { get; } = text;
    }

    /// <summary>
    /// Чтение ответа через буфер, а не по одному байту.
    /// </summary>
    private sealed class Reader(NetworkStream stream, CancellationToken deadline, CancellationToken caller)
    {
        /// <summary>
        /// Bytes from _position up to _limit are buffered but not yet consumed; the window is empty
        /// when the two are equal, which is also the initial state.
        /// </summary>
        private readonly byte[] _buffer = new byte[8192];
        private int _position, _limit;

        private async ValueTask<bool> FillAsync()
        {
            int read;
            try
            {
                read = await stream.ReadAsync(_buffer, deadline).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!caller.IsCancellationRequested)
            {
                throw new TimeoutException("ФР не ответил вовремя");
            }
            // A zero read means the peer closed; the window stays empty, so later calls try again
            // and get zero again.
            if (read <= 0) return false;
            _position = 0;
            _limit = read;
            return true;
        }

        /// <summary>Строка без \r\n, или null, когда сокет закрыт без ничего.</summary>
        /// <exception cref="BrokenLineException">
        /// ФР оборвал поток посреди строки; прочитанная часть — в исключении.
        /// </exception>
        public async ValueTask<string?> LineAsync()
        {
            using var line = new MemoryStream();
            while (true)
            {
                // The socket is read only when the buffered window is exhausted.
                if (_position == _limit && !await FillAsync().ConfigureAwait(false))
                {
                    if (line.Length == 0) return null;
                    // Latin1 maps each byte to one char, so the partial text lines up with the
                    // bytes received.
                    throw new BrokenLineException(Encoding.Latin1.GetString(line.GetBuffer(), 0, (int)line.Length));
                }
                var value = _buffer[_position++];
                if (value == '\n') break;
                // The check runs before appending, so a line may hold MaxLineBytes bytes including
                // any \r; the next byte before \n throws.
                if (line.Length >= MaxLineBytes)
                {
                    throw new ProtocolException("слишком длинная строка в ответе");
                }
                line.WriteByte(value);
            }
            var text = Encoding.Latin1.GetString(line.GetBuffer(), 0, (int)line.Length);
            // Only a trailing \r is stripped, so lines ending in a bare \n are accepted too.
            return text.EndsWith('\r') ? text[..^1] : text;
        }

        /// <summary>
        /// A count of 0 returns an empty array without touching the socket; otherwise bytes are
        /// copied in slices of whatever is buffered, refilling as needed.
        /// </summary>
        public async ValueTask<byte[]> ExactlyAsync(int count)
        {
            var result = new byte[count];
            var done = 0;
            while (done < count)
            {
                if (_position == _limit && !await FillAsync().ConfigureAwait(false))
                {
                    throw new EndOfStreamException(
                        "ФР оборвал ответ: получено " + done.ToString(CultureInfo.InvariantCulture) +
                        " байт из " + count.ToString(CultureInfo.InvariantCulture));
                }
                var take = Math.Min(_limit - _position, count - done);
                Buffer.BlockCopy(_buffer, _position, result, done, take);
                _position += take;
                done += take;
            }
            return result;
        }

        /// <summary>Всё, что ФР ещё пришлёт — но не больше потолка на ответ.</summary>
        public async ValueTask<byte[]> UntilEndAsync()
        {
            using var body = new MemoryStream();
            while (true)
            {
                if (_position == _limit && !await FillAsync().ConfigureAwait(false))
                {
                    return body.ToArray();
                }
                var take = _limit - _position;
                // Checked before writing, so a body of exactly MaxBodyBytes is allowed and one
                // byte more throws.
                if (body.Length + take > MaxBodyBytes)
                {
                    throw new ProtocolException("ответ слишком большой для ФР");
                }
                body.Write(_buffer, _position, take);
                // Consumes the whole window so the next iteration refills.
                _position = _limit;
            }
        }
    }

    /// <summary>
    /// Разбор ответа ФР: промежуточные ответы 1xx пропускаются; тело — кусками
    /// (<c>chunked</c>), по Content-Length или до конца соединения; <c>gzip</c>
    /// распаковывается.
    /// </summary>
    private static async Task<Response> ReadResponseAsync(Reader reader)
    {
        // After the loop these hold the final, non-1xx response; headers of interim replies are
        // discarded.
        int status;
        Dictionary<string, string> headers;
        do
        {
            string? line;
            try
            {
                line = await reader.LineAsync().ConfigureAwait(false);
            }
            catch (BrokenLineException exception)
            {
                // Example: a partial line "HTT" is a prefix of "HTTP/" and "HTTP/1.1 2" starts
                // with it, so both rethrow as a broken stream; "<html" becomes a protocol error.
                var prefix = exception.Text.Length > 5
                    ? exception.Text[..5]
                    : exception.Text;
                if ("HTTP/".StartsWith(prefix, StringComparison.Ordinal) ||
                    exception.Text.StartsWith("HTTP/", StringComparison.Ordinal))
                {
                    throw;
                }
                throw new ProtocolException("ответ не похож на HTTP");
            }
            // Null means the peer closed before sending a single byte of a status line.
            if (line is null) throw new EndOfStreamException("ФР закрыл соединение, не ответив");
            if (ParseStatus(line) is not { } parsed) throw new ProtocolException("ответ не похож на HTTP");
            status = parsed;
            headers = await ReadHeadersAsync(reader).ConfigureAwait(false);
        }
        // 1xx — промежуточные ответы, за ними идёт настоящий.
        while (status is >= 100 and <= 199);
        byte[] body;
        // 204 and 304 carry no body, whatever their headers say.
        if (status is 204 or 304)
        {
            body = [];
        }
        else if (headers.TryGetValue("transfer-encoding", out var encoding) &&
                 encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            body = await ReadChunkedAsync(reader).ConfigureAwait(false);
        }
        else if (headers.TryGetValue("content-length", out var rawLength))
        {
            // With a leading sign allowed, "-1" parses and is then rejected by the range check;
            // text such as "12abc" fails here.
            if (!long.TryParse(rawLength.Trim(), System.Globalization.NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var length))
            {
                throw new ProtocolException("непонятная длина ответа");
            }
            // The range check keeps the cast to int below from overflowing.
            if (length is < 0 or > MaxBodyBytes)
            {
                throw new ProtocolException("ответ слишком большой для ФР");
            }
            body = await reader.ExactlyAsync((int)length).ConfigureAwait(false);
        }
        else
        {
            // With no framing header the body runs until the peer closes, which Connection: close
            // makes the expected end.
            body = await reader.UntilEndAsync().ConfigureAwait(false);
        }
        // Only a content-encoding of exactly "gzip" (trimmed, any case) is decoded; other
        // encodings are returned raw.
        return new Response(status,
            headers.TryGetValue("content-encoding", out var compression) &&
            string.Equals(compression.Trim(), "gzip", StringComparison.OrdinalIgnoreCase)
                ? Gunzip(body)
                : body);
    }

    /// <summary>Код статуса из строки вида «HTTP/1.1 200 OK», или null.</summary>
    private static int? ParseStatus(string line)
    {
        // "HTTP/1.1 200 OK" gives "200 OK", then 200. "HTTP/1.1 2000" yields 200 from its first
        // three digits. "HTTP/1.1" with no space or "HTTP/1.1 20" gives null.
        if (!line.StartsWith("HTTP/", StringComparison.Ordinal)) return null;
        var space = line.IndexOf(' ');
        var after = space < 0 ? string.Empty : line[(space + 1)..].Trim();
        var code = after.Length > 3 ? after[..3] : after;
        return code.Length == 3 && code.All(char.IsAsciiDigit)
            ? int.Parse(code, CultureInfo.InvariantCulture)
            : null;
    }

    private static async Task<Dictionary<string, string>> ReadHeadersAsync(Reader reader)
    {
        // Keys are lowercased before insertion, so the ordinal comparer still gives
        // case-insensitive lookups.
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        while (true)
        {
            var line = await reader.LineAsync().ConfigureAwait(false)
                ?? throw new EndOfStreamException("ФР оборвал ответ на заголовках");
            // The blank line ends the header block, leaving the reader at the first body byte.
            if (line.Length == 0) return headers;
            // Only distinct names count: a repeated header overwrites the earlier value, and lines
            // without a colon are skipped uncounted.
            if (headers.Count >= MaxHeaders) throw new ProtocolException("слишком много заголовков");
            var colon = line.IndexOf(':');
            // A line with no colon or an empty name is ignored.
            if (colon <= 0) continue;
            headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
        }
    }

    /// <summary>ФР передаёт ответ кусочками: <c>hex-длина\r\nданные\r\n … 0\r\n\r\n</c>.</summary>
    private static async Task<byte[]> ReadChunkedAsync(Reader reader)
    {
        using var body = new MemoryStream();
        while (true)
        {
            var sizeLine = await reader.LineAsync().ConfigureAwait(false)
                ?? throw new EndOfStreamException("ФР оборвал ответ посреди тела");
            // Chunk extensions after ';' are dropped: "1a;x=y" gives "1a", which is 26 bytes.
            var semicolon = sizeLine.IndexOf(';');
            var digits = (semicolon < 0 ? sizeLine : sizeLine[..semicolon]).Trim();
            // The hex style allows no sign or "0x" prefix, but sixteen hex digits with the top bit
            // set parse as a negative long, which the next check rejects.
            if (!long.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
                    out var size))
            {
                throw new ProtocolException("непонятный размер куска ответа");
            }
            // The cap applies to the running total across chunks, which also keeps the int cast
            // below in range.
            if (size < 0 || body.Length + size > MaxBodyBytes)
            {
                throw new ProtocolException("ответ слишком большой для ФР");
            }
            if (size == 0)
            {
                // Концевые заголовки — до пустой строки или до конца
                string? trailer;
                // Trailer lines are read and discarded; a close (null) ends the loop just as a
                // blank line does.
                do
                {
                    trailer = await reader.LineAsync().ConfigureAwait(false);
                }
                while (trailer is { Length: > 0 });
                return body.ToArray();
            }
            body.Write(await reader.ExactlyAsync((int)size).ConfigureAwait(false));
            // За каждым куском идёт \r\n
            var terminator = await reader.LineAsync().ConfigureAwait(false)
                ?? throw new EndOfStreamException("ФР оборвал ответ посреди тела");
            // After exactly size bytes the next line must be empty; any extra bytes mean the
            // declared size was wrong.
            if (terminator.Length > 0) throw new ProtocolException("кусок ответа не закрыт");
        }
    }

    /// <summary>
    /// The decompressed size is capped as well, so a small gzip body cannot expand past
    /// MaxBodyBytes.
    /// </summary>
    private static byte[] Gunzip(byte[] bytes)
    {
        try
        {
            using var destination = new MemoryStream();
            using var stream = new GZipStream(
                new MemoryStream(bytes, writable: false), CompressionMode.Decompress);
            var buffer = new byte[8192];
            while (true)
            {
                var read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                if (destination.Length + read > MaxBodyBytes)
                {
                    throw new ProtocolException("ответ слишком большой для ФР");
                }
                destination.Write(buffer, 0, read);
            }
            return destination.ToArray();
        }
        catch (ProtocolException)
        {
            // Rethrown before the next catch, which would otherwise wrap this IOException-derived
            // error again under a different message.
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            // Corrupt gzip data usually surfaces as InvalidDataException and is reported as a
            // protocol error.
            throw new ProtocolException("сжатый ответ не разобран: " + exception.Message);
        }
    }

    /// <summary>
    /// Zero or negative timeouts become 1 ms, because CancelAfter treats -1 ms as infinite and
    /// rejects other negative values.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value)
        => value < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : value;
}
