using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace VelvaLin.Updater.Net;

/// <summary>
/// Fetches the manifest text and file bodies over HTTP. Network and status failures become
/// RemoteFileException; a malformed address throws ArgumentException instead.
/// </summary>
public sealed class HttpRemoteFileClient : IRemoteFileClient
{
    private static readonly byte[] Utf8ByteOrderMark = [0xEF, 0xBB, 0xBF];
    private static readonly byte[] Utf32LittleEndianByteOrderMark = [0xFF, 0xFE, 0x00, 0x00];
    private static readonly byte[] Utf32BigEndianByteOrderMark = [0x00, 0x00, 0xFE, 0xFF];
    private static readonly byte[] Utf16LittleEndianByteOrderMark = [0xFF, 0xFE];
    private static readonly byte[] Utf16BigEndianByteOrderMark = [0xFE, 0xFF];
    private readonly HttpClient _http;
    private readonly TimeSpan _requestTimeout;
    private readonly TimeSpan _readIdleTimeout;

    /// <summary>
    /// Both timeouts are clamped to at least one second, so a configured 0 becomes 1 s. Null
    /// options throws before either value is read.
    /// </summary>
    public HttpRemoteFileClient(HttpClient http, UpdaterOptions options)
        : this(
            http,
            TimeSpan.FromSeconds(Math.Max(1, (options ?? throw new ArgumentNullException(nameof(options))).RequestTimeoutSeconds)),
            TimeSpan.FromSeconds(Math.Max(1, options.ReadIdleTimeoutSeconds)))
    {
    }

    /// <summary>
    /// Takes exact time spans; zero or negative values throw.
    /// </summary>
    internal HttpRemoteFileClient(HttpClient http, TimeSpan requestTimeout, TimeSpan readIdleTimeout)
    {
        ArgumentNullException.ThrowIfNull(http);
        if (requestTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        }

        if (readIdleTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(readIdleTimeout));
        }

        _http = http;
        _requestTimeout = requestTimeout;
        _readIdleTimeout = readIdleTimeout;
    }

    public async Task<string> GetStringAsync(Uri uri, CancellationToken ct)
    {
        ValidateUri(uri);
        ct.ThrowIfCancellationRequested();

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await SendForHeadersAsync(request, uri, ct).ConfigureAwait(false);

        // No Range header is sent for the manifest, so a 206 would hand over only part of the
        // document. It is rejected along with every non-success code.
        if (!response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.PartialContent)
        {
            throw StatusError(uri, response.StatusCode);
        }

        EnsureNotCompressed(uri, response);

        // Манифест — малый и предсказуемый документ: читаем его целиком сразу в память и
        // декодируем общим детерминированным путём (DecodeText), а не потоковым
        // StreamReader'ом — тот решает о BOM и явно заданной кодировке иначе, и байтовые
        // префиксы в обоих путях расходились бы.
        try
        {
            Stream body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var stream = new ReadTimeoutStream(body, _readIdleTimeout);

            long? declaredLength = response.Content.Headers.ContentLength;
            // Разумный лимит: манифест с сотней тысяч файлов укладывается в единицы мегабайт.
            const int MaxManifestBytes = 16 * 1024 * 1024;
            // The declared length is only a capacity hint: a length outside 1 byte to 16 MiB
            // starts the buffer at zero. The body is read in full either way.
            int capacity = declaredLength is > 0 and < MaxManifestBytes ? (int)declaredLength.Value : 0;

            using var buffer = new MemoryStream(capacity);
            await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
            // GetBuffer can be longer than the data written, so Length bounds the decode.
            return DecodeText(buffer.GetBuffer(), (int)buffer.Length, response.Content.Headers.ContentType?.CharSet);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException)
        {
            // The caller's cancellation takes precedence over reporting a transient network error.
            ct.ThrowIfCancellationRequested();
            throw new RemoteFileException(
                uri,
                message: $"Соединение с «{uri.Host}» оборвалось при получении «{Describe(uri)}»: {ex.Message}",
                transient: true,
                innerException: ex);
        }
    }

    public async Task<RemoteContent> OpenReadAsync(Uri uri, long offset, CancellationToken ct)
    {
        ValidateUri(uri);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ct.ThrowIfCancellationRequested();

        // The request is not in a using: the finally block disposes it. On success the response is
        // handed to RemoteContent and is not disposed here.
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        try
        {
            if (offset > 0)
            {
                // Open-ended range: from offset to the end of the file. Offset 0 sends no Range at
                // all.
                request.Headers.Range = new RangeHeaderValue(offset, to: null);
            }

            var response = await SendForHeadersAsync(request, uri, ct).ConfigureAwait(false);
            try
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.PartialContent:
                        // Сервер вправе ответить 206 и без заголовка Content-Range: принять это
                        // за «с нуля» или за задуманный хвост можно только угадыванием, поэтому
                        // такой ответ отклоняется сразу, а не чинится позже склейкой.
                        {
                        ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
                        // Requires a bytes unit and an explicit start. The start is reported from
                        // the header, not assumed to equal offset.
                        if (range is null || !IsBytesUnit(range) || !range.HasRange || range.From is null)
                        {
                            throw new RemoteFileException(
                                uri,
                                response.StatusCode,
                                transient: false,
                                message: $"Сервер «{uri.Host}» вернул часть файла без корректного заголовка Content-Range: {Describe(uri)}");
                        }

                        EnsureNotCompressed(uri, response);
                        Stream body = await OpenBodyAsync(response, uri, ct).ConfigureAwait(false);
                        return new RemoteContent(body, range.From.Value, range.HasLength ? range.Length : null, false, response);
                        }

                    // 200 means the whole file, so the content starts at 0 even when a nonzero
                    // offset was requested.
                    case HttpStatusCode.OK:
                        EnsureNotCompressed(uri, response);
                        long? total = response.Content.Headers.ContentLength;
                        return new RemoteContent(
                            await OpenBodyAsync(response, uri, ct).ConfigureAwait(false),
                            0,
                            total,
                            false,
                            response);

                    case HttpStatusCode.RequestedRangeNotSatisfiable:
                        // Область закачки уже целиком совпадает с размером на сервере: тело
                        // пусто, и чтение этого состояния — штатный путь, а не ошибка.
                        ContentRangeHeaderValue? unsatisfied = response.Content.Headers.ContentRange;
                        // Takes the total length only from a bytes Content-Range that carries one;
                        // otherwise the total is unknown.
                        long? length = unsatisfied is not null && IsBytesUnit(unsatisfied) && unsatisfied.HasLength
                            ? unsatisfied.Length
                            : null;
                        response.Dispose();
                        // The response is disposed here, so an empty stream is returned with no
                        // response attached and the flag set to true.
                        return new RemoteContent(Stream.Null, offset, length, true, null);

                    default:
                        // Every other status, including other 2xx codes, becomes a status error.
                        throw StatusError(uri, response.StatusCode);
                }
            }
            catch
            {
                // Disposes the response on any failure before rethrowing, since no RemoteContent
                // took it.
                response.Dispose();
                throw;
            }
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>
    /// Заголовки ответа ждутся под лимитом <see cref="UpdaterOptions.RequestTimeoutSeconds"/>:
    /// без него заглохший сервер держал бы запрос без срока. Истечение лимита становится
    /// временной <see cref="RemoteFileException"/> с <see cref="ServerSilenceException"/> внутри.
    /// </summary>
    private async Task<HttpResponseMessage> SendForHeadersAsync(HttpRequestMessage request, Uri uri, CancellationToken ct)
    {
        // Новое сообщение по умолчанию просит HTTP/1.1, а не версию из настроек клиента.
        request.Version = _http.DefaultRequestVersion;
        request.VersionPolicy = _http.DefaultVersionPolicy;

        using var headersCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers only the wait for headers; ResponseHeadersRead leaves the body to be
        // read later.
        headersCts.CancelAfter(_requestTimeout);
        try
        {
            return await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headersCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException ex)
        {
            // Своё срабатывание — истёкший лимит: временный отказ сервера.
            var silence = $"Сервер «{uri.Host}» не ответил за {(long)_requestTimeout.TotalSeconds} с: {Describe(uri)}";
            throw new RemoteFileException(
                uri,
                message: silence,
                transient: true,
                innerException: new ServerSilenceException(silence, ex));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // The caller's cancellation wins over a transport error that arrived at the same
            // moment.
            ct.ThrowIfCancellationRequested();
            throw new RemoteFileException(
                uri,
                message: $"Не удалось связаться с сервером «{uri.Host}»: {ex.Message}",
                transient: true,
                innerException: ex);
        }
    }

    /// <summary>
    /// Тело ответа читается через <see cref="ReadTimeoutStream"/>: общий лимит покрывает лишь
    /// ожидание заголовков, а простой при чтении тела ограничивает отдельный лимит.
    /// </summary>
    private async Task<Stream> OpenBodyAsync(HttpResponseMessage response, Uri uri, CancellationToken ct)
    {
        try
        {
            Stream body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return new ReadTimeoutStream(body, _readIdleTimeout);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            ct.ThrowIfCancellationRequested();
            throw new RemoteFileException(
                uri,
                message: $"Не удалось начать чтение ответа сервера «{uri.Host}»: {ex.Message}",
                transient: true,
                innerException: ex);
        }
    }

    /// <summary>
    /// Сжатие не запрашивается, поэтому любой Content-Encoding, кроме identity, означает, что
    /// кеш или посредник изменил ответ; такие байты нельзя принять за файл.
    /// </summary>
    private static void EnsureNotCompressed(Uri uri, HttpResponseMessage response)
    {
        // The header may list several encodings; any one other than identity fails. An empty list
        // passes.
        foreach (string encoding in response.Content.Headers.ContentEncoding)
        {
            if (!string.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase))
            {
                throw new RemoteFileException(
                    uri,
                    response.StatusCode,
                    transient: false,
                    message: $"Сервер «{uri.Host}» вернул сжатый ответ (Content-Encoding: {encoding}), хотя сжатие не запрашивалось: {Describe(uri)}");
            }
        }
    }

    /// <summary>
    /// Ошибка по коду состояния ответа. Причина в сообщении подбирается по самому коду,
    /// признак временности — по <see cref="IsTransientStatus"/>.
    /// </summary>
    internal static RemoteFileException StatusError(Uri uri, HttpStatusCode status)
    {
        // For example, 503 is "ошибка на стороне сервера" and transient, while 404 is "файл не
        // найден" and permanent.
        int code = (int)status;
        bool transient = IsTransientStatus(status);
        // Тело ответа об ошибке нигде не читается: классификация идёт по коду состояния.
        string cause = code switch
        {
            (>= 500) and (<= 599) => "ошибка на стороне сервера",
            404 => "файл не найден",
            403 => "доступ запрещён",
            408 => "сервер не дождался запроса",
            416 => "запрошенный диапазон недоступен",
            429 => "слишком много запросов",
            (>= 200) and (<= 299) => "неожиданный ответ",
            _ => "запрос отклонён",
        };
        return new RemoteFileException(uri, status, transient, $"Сервер «{uri.Host}» ответил {code} ({cause}): {Describe(uri)}");
    }

    /// <summary>
    /// Временными считаются 5xx, 408 и 429: повтор или другое зеркало может помочь.
    /// Прочие коды — постоянный отказ.
    /// </summary>
    internal static bool IsTransientStatus(HttpStatusCode status)
    {
        int code = (int)status;
        // Any 5xx, 408 or 429 is transient; everything else, including 3xx and other 4xx codes, is
        // permanent.
        return code is (>= 500 and <= 599) or 408 or 429;
    }

    /// <summary>
    /// Декодирует тело ответа: кодировку задаёт подпись (BOM) UTF-8, UTF-32 или UTF-16, без
    /// неё — параметр charset, а по умолчанию UTF-8. Подпись в текст не попадает.
    /// </summary>
    internal static string DecodeText(byte[] bytes, int length, string? charset)
    {
        // Only the first length bytes are decoded; the rest of a pooled buffer is ignored.
        ReadOnlySpan<byte> span = bytes.AsSpan(0, length);

        Encoding encoding;
        int preambleLength;

        // A byte-order mark takes precedence over charset: with a mark present, the header is
        // never consulted.
        if (span.StartsWith(Utf8ByteOrderMark))
        {
            encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            preambleLength = Utf8ByteOrderMark.Length;
        }
        else if (span.StartsWith(Utf32LittleEndianByteOrderMark))
        {
            // Подпись UTF-32 LE начинается с подписи UTF-16 LE, поэтому проверяется раньше неё.
            encoding = new UTF32Encoding(bigEndian: false, byteOrderMark: false);
            preambleLength = Utf32LittleEndianByteOrderMark.Length;
        }
        else if (span.StartsWith(Utf32BigEndianByteOrderMark))
        {
            encoding = new UTF32Encoding(bigEndian: true, byteOrderMark: false);
            preambleLength = Utf32BigEndianByteOrderMark.Length;
        }
        else if (span.StartsWith(Utf16LittleEndianByteOrderMark))
        {
            encoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: false);
            preambleLength = Utf16LittleEndianByteOrderMark.Length;
        }
        else if (span.StartsWith(Utf16BigEndianByteOrderMark))
        {
            encoding = new UnicodeEncoding(bigEndian: true, byteOrderMark: false);
            preambleLength = Utf16BigEndianByteOrderMark.Length;
        }
        else
        {
            // With no mark, charset decides; a missing or unknown name falls back to UTF-8.
            encoding = ResolveEncoding(charset) ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            preambleLength = 0;
        }

        string text = encoding.GetString(span[preambleLength..]);

        // Символ U+FEFF, оставшийся в начале текста после декодирования, тоже снимается.
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    /// <summary>
    /// Кодировка по имени из charset; пустое или неизвестное имя даёт null, и тогда
    /// используется UTF-8.
    /// </summary>
    private static Encoding? ResolveEncoding(string? charset)
    {
        if (string.IsNullOrWhiteSpace(charset))
        {
            return null;
        }

        // Strips surrounding quotes and whitespace, so charset="utf-8" resolves as utf-8. A name
        // that is only quotes yields null.
        string name = charset.Trim().Trim('"', '\'').Trim();
        if (name.Length == 0)
        {
            return null;
        }

        try
        {
            // Encoding.GetEncoding throws for unknown names. The provider then returns null for
            // names it does not know either, which leads back to the UTF-8 default.
            return Encoding.GetEncoding(name);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // Кодовые страницы не из обязательного на этой платформе набора доступны лишь
            // после регистрации провайдера.
            return CodePagesEncodingProvider.Instance.GetEncoding(name);
        }
    }

    /// <summary>
    /// Единица диапазона в Content-Range — байты; иные единицы не поддерживаются.
    /// </summary>
    private static bool IsBytesUnit(ContentRangeHeaderValue range)
    {
        // The unit comparison ignores case.
        return string.Equals(range.Unit, "bytes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Принимает только абсолютный http(s)-адрес: иное — ошибка вызывающего кода, а не
    /// неполадка сервера, поэтому бросается <see cref="ArgumentException"/>.
    /// </summary>
    private static void ValidateUri(Uri? uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Uri normalizes the scheme to lower case, so an upper-case HTTP address still passes the
        // ordinal comparison.
        if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException($"Ожидался абсолютный http(s)-адрес, получено «{uri}».", nameof(uri));
        }
    }

    /// <summary>
    /// Пользователю и в журнал — без строки запроса: иначе в отчёт и общую лог-строку
    /// утекли бы ключи подписанных ссылок зеркала и любые иные параметры адреса.
    /// </summary>
    private static string Describe(Uri uri)
    {
        // Keeps the scheme, host, port and path, and drops the query string and fragment.
        return uri.GetLeftPart(UriPartial.Path);
    }
}
