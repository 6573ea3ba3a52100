namespace ZENVEVAN.Infrastructure.Http;

/// <summary>Bounded download of a generated artefact.</summary>
internal static class ArtifactDownload
{
    public const string DocxType =
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    public const string PptxType =
        "application/vnd.openxmlformats-officedocument.presentationml.presentation";
    private const int MaximumBytes = 15 * 1024 * 1024;

    /// <summary>Streams a size-limited remote file into the destination without buffering it whole.</summary>
    public static async Task CopyAsync(HttpClient http, string route, string expectedType,
        Stream destination, CancellationToken token)
    {
        // File bodies use a separate deadline so large generated artefacts are
        // not cut off by the short default HttpClient timeout.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // An infinite client timeout falls back to 100 seconds, so reading the body always has a
        // bound. A finite client timeout is reused as the deadline for the whole copy.
        deadline.CancelAfter(http.Timeout == Timeout.InfiniteTimeSpan
            ? TimeSpan.FromSeconds(100) : http.Timeout);
        // Reassigning the token makes every later await observe the deadline, including each body
        // read and write.
        token = deadline.Token;
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed below and
        // never buffered.
        using var response = await http.GetAsync(
            route, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(token).ConfigureAwait(false);
        var declaredLength = response.Content.Headers.ContentLength;
        var type = response.Content.Headers.ContentType?.MediaType;
        // A missing Content-Type is accepted. A generic octet-stream is also accepted alongside
        // the expected type.
        if (type is not null && !string.Equals(type, expectedType, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(type, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Сервер вернул файл другого типа.");
        // A null length, as with chunked bodies, passes here and is capped by the loop. Zero or
        // more than 15,728,640 bytes is rejected before any byte is read.
        if (declaredLength is <= 0 or > MaximumBytes)
            throw new InvalidDataException("Недопустимый размер файла.");
        await using var source = await response.Content.ReadAsStreamAsync(token)
            .ConfigureAwait(false);
        var buffer = new byte[80 * 1024];
        long total = 0;
        for (int n; (n = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0;)
        {
            total += n;
            // The check runs before the write, so the destination never receives more than
            // MaximumBytes.
            if (total > MaximumBytes)
                throw new InvalidDataException("Файл превышает допустимый размер.");
            // 80 KiB is enough to stay I/O bound without a per-read LOH buffer.
            await destination.WriteAsync(buffer.AsMemory(0, n), token).ConfigureAwait(false);
        }
        // An empty body, or a byte count differing from the declared length, is treated as a
        // truncated transfer.
        if (total == 0 || (declaredLength is not null && declaredLength != total))
            throw new InvalidDataException("Файл получен не полностью.");
    }
}
