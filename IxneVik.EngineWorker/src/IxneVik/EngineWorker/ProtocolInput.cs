/*
 * Reads one newline-terminated JSON header byte by byte, limiting its size and, from its first
 * byte on, how long it may take.
 */
using System.Text.Json;

namespace IxneVik.EngineWorker;

internal static class ProtocolInput
{
    /// <summary>
    /// Returns null only when the stream ends before any byte. The newline is not included, and
    /// parsing allows at most eight levels of nesting.
    /// </summary>
    internal static async Task<JsonDocument?> Header(Stream stream, TimeSpan partialReadTimeout)
    {
        var one = new byte[1];
        if (await stream.ReadAsync(one) == 0)
        {
            return null;
        }
        using var timeout = new CancellationTokenSource(partialReadTimeout);
        using var line = new MemoryStream();
        for (; ; )
        {
            // Timeout is armed with the first received byte. This avoids
            // terminating an honestly idle scanning worker while still bounding a
            // stalled/slow-loris header.
            timeout.Token.ThrowIfCancellationRequested();
            if (one[0] == '\n')
            {
                return JsonDocument.Parse(line.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
            }
            // The size is checked before appending, so 8192 bytes plus the newline are accepted,
            // while one more byte throws.
            if (line.Length >= 8 * 1024)
            {
                throw new InvalidDataException("header_bound");
            }
            line.WriteByte(one[0]);
            var read = await stream.ReadAsync(one, timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            if (read == 0)
            {
                throw new InvalidDataException("header_truncated");
            }
        }
    }
}
