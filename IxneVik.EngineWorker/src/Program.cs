/*
 * Runs the scanning worker as a line-based protocol over standard input and output. After
 * validating exactly four --key=value arguments and the database and temp paths, it waits for a
 * hello header. It then loads the checked library, configures an engine, loads and compiles the
 * databases and writes a ready line. It handles up to 4096 scan requests, each a JSON header
 * followed by length raw bytes, with one result line per request. Any exception exits with 2 and a
 * one-line stderr report; end of input between headers exits with 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using IxneVik.EngineWorker;

// Headers are read byte by byte and content follows them directly, so both must share this one
// buffer or read-ahead bytes would be lost.
using var input = new BufferedStream(Console.OpenStandardInput(), 64 * 1024);
var output = Console.OpenStandardOutput();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
// Writes one JSON line and flushes it. An encoding over 8 KiB throws before anything is written.
async Task WriteAsync(object value)
{
    // This bound is only protocol framing for a bounded result.
    var encoded = JsonSerializer.SerializeToUtf8Bytes(value, json);
    if (encoded.Length > 8 * 1024)
    {
        throw new InvalidDataException("output_bound");
    }
    await output.WriteAsync(encoded);
    await output.WriteAsync(new byte[] { (byte)'\n' });
    await output.FlushAsync();
}

// Stays 0 until New succeeds, so the finally block frees only an engine that was allocated.
nint engine = 0;
var phase = "configuration";
try
{
    var values = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var arg in args)
    {
        // The key needs at least one character. separator < 3 rejects a missing '=' and input like
        // --=x, while --temp=/x splits at 6 into temp and /x. A repeated key fails TryAdd.
        var separator = arg.IndexOf('=');
        if (separator < 3 || !arg.StartsWith("--", StringComparison.Ordinal) ||
            !values.TryAdd(arg[2..separator], arg[(separator + 1)..]))
        {
            throw new InvalidDataException("arguments");
        }
    }
    if (values.Count != 4 ||
        !values.TryGetValue("library", out var library) ||
        !values.TryGetValue("library-sha256", out var libraryHash) ||
        !IsHex(libraryHash, 64) ||
        !values.TryGetValue("database", out var databasePath) ||
        !values.TryGetValue("temp", out var tempPath))
    {
        throw new InvalidDataException("arguments");
    }
    Paths.RequireDatabase(databasePath);
    Paths.RequirePrivateTemp(tempPath);

    phase = "hello";
    // The five-minute limit starts only with the first byte, so the worker can wait idle with no
    // limit. End of input here exits with 0.
    using var hello = await ProtocolInput.Header(input, TimeSpan.FromMinutes(5));
    if (hello is null)
    {
        return 0;
    }
    RequireExactFields(hello.RootElement, "protocol", "action", "nonce");
    // The nonce is echoed in every reply and must appear unchanged in every scan header.
    var nonce = hello.RootElement.GetProperty("nonce").GetString() ?? "";
    if (hello.RootElement.GetProperty("protocol").GetInt32() != 1 ||
        hello.RootElement.GetProperty("action").GetString() != "hello" ||
        !IsHex(nonce, 64))
    {
        throw new InvalidDataException("hello");
    }
    var timer = Stopwatch.StartNew();

    phase = "library";
    var version = ClamNative.LoadLibrary(library, libraryHash);
    phase = "engine_configuration";
    engine = ClamNative.New();
    if (engine == 0)
    {
        throw new InvalidDataException("engine_allocation");
    }
    // A rejected setting throws through Check and aborts startup in the engine_configuration
    // phase.
    ClamNative.Check(ClamNative.SetNumber(engine, ClamNative.MaxScanSize, 200L * 1024 * 1024));
    ClamNative.Check(ClamNative.SetNumber(engine, ClamNative.MaxFileSize, 100L * 1024 * 1024));
    ClamNative.Check(ClamNative.SetNumber(engine, ClamNative.MaxRecursion, 20));
    ClamNative.Check(ClamNative.SetNumber(engine, ClamNative.MaxFiles, 1000));
    ClamNative.Check(ClamNative.SetNumber(engine, ClamNative.MaxScanTime, 120000));
    ClamNative.Check(ClamNative.SetNumber(engine, ClamNative.DisableCache, 1));
    ClamNative.Check(ClamNative.SetString(engine, ClamNative.TempDirectory, tempPath));
    if (OperatingSystem.IsWindows())
    {
        // The certificate directory ships beside the native library.
        var certificateDirectory = Path.Combine(Path.GetDirectoryName(library)!, "certs");
        Paths.RequireOrdinary(certificateDirectory, true);
        Paths.RequireOrdinary(Path.Combine(certificateDirectory, "clamav.crt"), false);
        ClamNative.Check(ClamNative.SetString(engine, ClamNative.CvdCertificates, certificateDirectory));
    }
    phase = "database_load";
    ClamNative.Check(ClamNative.Load(databasePath, engine, out var signatures, ClamNative.StandardDatabases));
    phase = "engine_compile";
    ClamNative.Check(ClamNative.Compile(engine));
    // The warning flag has not been cleared since the callback was registered, so any native
    // warning from Init, database load or compilation fails startup, as does loading zero
    // signatures.
    if (signatures == 0 || ClamNative.HasWarnings)
    {
        throw new InvalidDataException("database_load");
    }
    phase = "metadata";
    var databaseVersion = ClamNative.GetNumber(engine, 8, out var versionError);
    var databaseTime = ClamNative.GetNumber(engine, 9, out var timestampError);
    ClamNative.Check(versionError);
    ClamNative.Check(timestampError);
    await WriteAsync(new
    {
        action = "ready",
        protocol = 1,
        nonce,
        engineVersion = version,
        signatures,
        databaseVersion,
        databaseTime,
        loadMilliseconds = timer.ElapsedMilliseconds,
        maxLength = 100 * 1024 * 1024,
        inMemory = true,
        engineCacheDisabled = true,
    });

    // The counter starts at 1 and must equal the header's sequence, so the second request must
    // carry 2. After 4096 requests the worker exits with 0.
    for (var sequence = 1; sequence <= 4096; sequence++)
    {
        phase = "scan_header";
        using var request = await ProtocolInput.Header(input, TimeSpan.FromMinutes(5));
        if (request is null)
        {
            return 0;
        }
        var header = request.RootElement;
        RequireExactFields(header, "protocol", "action", "nonce", "sequence", "length", "sha256");
        var length = header.GetProperty("length").GetInt32();
        var expectedHash = header.GetProperty("sha256").GetString() ?? "";
        if (header.GetProperty("protocol").GetInt32() != 1 ||
            header.GetProperty("action").GetString() != "scan" ||
            header.GetProperty("nonce").GetString() != nonce ||
            header.GetProperty("sequence").GetInt32() != sequence ||
            length is < 0 or > 100 * 1024 * 1024 ||
            !IsHex(expectedHash, 64))
        {
            throw new InvalidDataException("scan_header");
        }

        phase = "content";
        var bytes = new byte[length];
        using (var upload = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
        {
            // The whole payload must arrive within 60 seconds; if input ends first, this read
            // throws.
            await input.ReadExactlyAsync(bytes, upload.Token);
        }
        var contentHash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (contentHash != expectedHash)
        {
            throw new InvalidDataException("content_hash");
        }
        timer.Restart();
        var result = "skipped";
        var detections = Array.Empty<string>();
        // An empty payload is never scanned and is reported as skipped with the flag false. A
        // nonempty payload takes both values from Classify.
        var trusted = length != 0;
        if (length != 0)
        {
            phase = "scan";
            // Pinned so the address given to OpenMemory stays fixed during the scan. The finally
            // block closes the map before releasing the pin.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            nint map = 0;
            try
            {
                map = ClamNative.OpenMemory(handle.AddrOfPinnedObject(), (nuint)length);
                if (map == 0)
                {
                    throw new InvalidDataException("memory_map");
                }
                // Cleared so that only messages raised during this scan count.
                ClamNative.ResetWarnings();
                var options = ClamNative.Options.Default;
                var error = ClamNative.Scan(map, 0, out var verdict, out var alert, out _, engine, ref options,
                    0, 0, 0, 0, 0, 0);
                var label = alert == 0 ? null : Marshal.PtrToStringUTF8(alert);
                (result, trusted) = ResultPolicy.Classify(error, verdict, label, ClamNative.HasWarnings);
                // Applies the same length and control-character bounds as Classify, so a label can
                // be listed even when the status is not infected.
                if (label is { Length: > 0 and <= 512 } && !label.Any(char.IsControl))
                {
                    detections = new[] { label };
                }
            }
            finally
            {
                if (map != 0)
                {
                    ClamNative.CloseMemory(map);
                }
                handle.Free();
            }
        }
        Array.Clear(bytes);
        await WriteAsync(new
        {
            action = "result",
            protocol = 1,
            nonce,
            sequence,
            result = new
            {
                status = result,
                sha256 = contentHash,
                length,
                detections,
                trusted,
                elapsedMilliseconds = timer.ElapsedMilliseconds,
            },
        });
    }
    return 0;
}
catch (Exception exception)
{
    // Only exceptions from ClamNative.Check carry NativeCode; every other failure reports -1.
    var nativeCode = exception.Data["NativeCode"] is int code ? code : -1;
    await Console.Error.WriteLineAsync(
        $"Engine worker failed; no clean verdict is implied. phase={phase};type={exception.GetType().Name};native={nativeCode}");
    return 2;
}
finally
{
    if (engine != 0)
    {
        ClamNative.Free(engine);
    }
}

static bool IsHex(string value, int length) =>
    value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

// The property names must be exactly the given keys, each appearing once. An extra, missing or
// duplicated name throws header_fields.
static void RequireExactFields(JsonElement value, params string[] keys)
{
    if (value.ValueKind != JsonValueKind.Object)
    {
        throw new InvalidDataException("header_object");
    }
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var property in value.EnumerateObject())
    {
        if (!keys.Contains(property.Name) || !seen.Add(property.Name))
        {
            throw new InvalidDataException("header_fields");
        }
    }
    if (seen.Count != keys.Length)
    {
        throw new InvalidDataException("header_fields");
    }
}
