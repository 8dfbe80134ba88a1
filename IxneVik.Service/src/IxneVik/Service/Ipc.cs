/*
 * Defines the status and scan-result records and a newline-delimited JSON framing for them.
 * ReadHeader collects bytes up to a newline and parses them as one JSON document. Send writes a
 * value as one JSON line and flushes it. Both use Json, the web-default options, so property names
 * are written in camelCase.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxneVik.Service;

public sealed record EngineStatus(bool Connected, string State, string Version, DateTimeOffset? DefinitionsUpdatedAt, string DefinitionsKind, bool ManualScanAvailable, bool RealTimeProtection, string Message, long MaxFileBytes = Wire.MaxFileBytes, ExecutionBlockingStatus? ExecutionBlocking = null, bool DefinitionUpdateAvailable = false, bool DefinitionUpdateRunning = false);

public sealed record ScanResult(string Verdict, string Sha256, long Bytes, string[] Detections, string Message, long DurationMs = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? InspectionComplete = null);

public static class Wire
{
    // Absolute product limit for one scan.
    public const long MaxFileBytes = 100L * 1024 * 1024;
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<JsonDocument?> ReadHeader(Stream stream, CancellationToken ct)
    {
        using var line = new MemoryStream();
        var one = new byte[1];
        // Reading one byte per call means nothing after the newline is taken from the stream.
        while (await stream.ReadAsync(one, ct) == 1)
        {
            if (one[0] == '\n') return JsonDocument.Parse(line.ToArray());
            // The length is checked before the byte is written, so a header of up to 8192 bytes is
            // accepted and the next non-newline byte throws.
            if (line.Length >= 8192) throw new InvalidDataException("Request too large.");
            line.WriteByte(one[0]);
        }
        // End of stream with no bytes read returns null; a partial line throws instead.
        if (line.Length != 0) throw new InvalidDataException("Truncated request.");
        return null;
    }

    public static async Task Send(Stream stream, object value, CancellationToken ct)
    {
        await stream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(value, Json), ct);
        await stream.WriteAsync(new byte[] { (byte)'\n' }, ct);
        await stream.FlushAsync(ct);
    }
}
