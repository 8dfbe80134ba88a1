/*
 * Runs a local named-pipe service that lets one client per connection either refresh virus
 * definitions or stream in a file to be scanned. ExecuteAsync accepts up to four connections at
 * once and hands each pipe to Handle, which owns and disposes it. Each connection does a hello in
 * which the service proves it holds the shared key by returning an HMAC of the client's nonce,
 * then handles exactly one request. Scans share a single slot, so only one snapshot is written to
 * staging and scanned at a time. WatchDisconnect cancels a scan if the client sends anything or
 * closes the pipe.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace IxneVik.Service;

public sealed class PipeWorker(ServiceConfig config, ClamScanner scanner, DefinitionUpdater updater, ILogger<PipeWorker> logger) : BackgroundService
{
    /// <summary>
    /// Single scan slot shared by every connection; a scan waits at most two seconds for it.
    /// </summary>
    private readonly SemaphoreSlim scanSlot = new(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        StagingProtection.Ensure(config.StagingPath, logger);
        StagingRecovery.RemoveOrphans(config.StagingPath, DateTimeOffset.UtcNow, logger);
        var pending = new List<Task>();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Once four handlers are in flight, this waits for one to finish before making
                // another instance, matching the four-instance limit given to the pipe
                // constructor.
                pending.RemoveAll(task => task.IsCompleted);
                if (pending.Count >= 4) await Task.WhenAny(pending).WaitAsync(stoppingToken);
                else
                {
                    var pipe = CreatePipe();
                    // Until Handle takes the pipe, a failed or cancelled wait would leak it, so it
                    // is disposed here before rethrowing.
                    try { await pipe.WaitForConnectionAsync(stoppingToken); }
                    catch { pipe.Dispose(); throw; }
                    pending.Add(Handle(pipe, stoppingToken));
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        finally { await Task.WhenAll(pending); }
    }

    private NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows()) return new NamedPipeServerStream(config.PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        // Protecting the ACL and dropping inherited rules leaves only the entries added below.
        security.SetAccessRuleProtection(true, false);
        // The deny entry for network logons takes precedence over the allow entries, so remote
        // callers are refused even if they match the client SID.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(config.ClientSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(config.PipeName, PipeDirection.InOut, 4,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, security);
    }

    /// <summary>
    /// Every connection gets a six-minute budget, linked to service shutdown. snapshot and hasSlot
    /// record what the finally block must undo if the request ends early.
    /// </summary>
    private async Task Handle(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        using (pipe)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
        {
            timeout.CancelAfter(TimeSpan.FromMinutes(6));
            var ct = timeout.Token;
            string? snapshot = null;
            var hasSlot = false;
            try
            {
                using var hello = await Wire.ReadHeader(pipe, ct);
                if (hello is null) return;
                var root = hello.RootElement;
                if (root.GetProperty("protocol").GetInt32() != 1 || root.GetProperty("action").GetString() != "hello") throw new InvalidDataException("Invalid protocol.");
                var nonce = root.GetProperty("nonce").GetString() ?? "";
                // The nonce must be exactly 64 hex digits, in either case.
                if (nonce.Length != 64 || !nonce.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid challenge.");
                // The key file is read on every connection, so a replaced key applies to the next
                // client without a restart.
                var token = await File.ReadAllBytesAsync(config.TokenPath, ct);
                // The HMAC covers the UTF-8 bytes of the hex text itself, not the decoded bytes,
                // and is returned as lowercase hex.
                var proof = Convert.ToHexStringLower(HMACSHA256.HashData(token, System.Text.Encoding.UTF8.GetBytes(nonce)));
                // Only a JSON true opts in; a missing property or the string "true" leaves it
                // false.
                var startingStatus = root.TryGetProperty("startingStatus", out var starting) && starting.ValueKind == JsonValueKind.True;
                var status = Status(updater.Decorate(await scanner.Status(ct)), startingStatus);
                await Wire.Send(pipe, new { type = "hello", protocol = 1, proof, status }, ct);

                using var request = await Wire.ReadHeader(pipe, ct);
                if (request is null) return;
                var action = request.RootElement.GetProperty("action").GetString();
                // An InvalidOperationException from the update is reported to the client. Any
                // other exception falls through to the outer handler and the connection closes
                // without a reply.
                if (action == "update_definitions")
                {
                    try
                    {
                        var updated = await updater.Update(ct);
                        await Wire.Send(pipe, new { type = "definitions_updated", status = Status(updated, startingStatus) }, ct);
                    }
                    catch (InvalidOperationException error)
                    {
                        await Wire.Send(pipe, new { type = "definitions_error", message = error.Message }, ct);
                    }
                    return;
                }
                // Scan availability comes from the status computed during the hello, not a fresh
                // check.
                if (action != "scan" || !status.ManualScanAvailable) throw new InvalidDataException("Scan unavailable.");
                var length = request.RootElement.GetProperty("length").GetInt64();
                // A length of zero is accepted and produces an empty snapshot.
                if (length is < 0 or > Wire.MaxFileBytes) throw new InvalidDataException("File size limit.");
                // hasSlot is assigned before the test so that the finally block releases a slot
                // only when one was actually acquired.
                hasSlot = await scanSlot.WaitAsync(TimeSpan.FromSeconds(2), ct);
                if (!hasSlot)
                {
                    await Wire.Send(pipe, new { type = "result", result = new ScanResult("error", null, 0, [], "Hay otro análisis en curso. Intenta nuevamente.", 0) }, ct);
                    return;
                }
                if (!StagingProtection.Ensure(config.StagingPath, logger))
                {
                    await Wire.Send(pipe, new { type = "result", result = new ScanResult("error", null, 0, [], StagingProtection.BrokenMessage, 0) }, ct);
                    return;
                }
                StagingRecovery.RemoveOrphans(config.StagingPath, DateTimeOffset.UtcNow, logger);
                // After "ready", the client must send exactly length bytes.
                await Wire.Send(pipe, new { type = "ready" }, ct);
                snapshot = Path.Combine(config.StagingPath, Guid.NewGuid().ToString("N") + ".scan");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // CreateNew fails rather than overwriting an existing file. The stream is closed
                // before scanning, so the scanner sees the fully written file.
                await using (var target = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                {
                    var buffer = new byte[65536];
                    long remaining = length;
                    while (remaining > 0)
                    {
                        // The cast is safe because the minimum never exceeds 65536. For example, a
                        // length of 100000 takes one 65536-byte read and then one of up to 34464.
                        var read = await pipe.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct);
                        // If the client disconnects early, EndOfStreamException (an IOException)
                        // is caught below, and the finally block deletes the partial snapshot.
                        if (read == 0) throw new EndOfStreamException();
                        await target.WriteAsync(buffer.AsMemory(0, read), ct);
                        // Hashing the same bytes as they are written gives the file's digest
                        // without reading it back.
                        hash.AppendData(buffer, 0, read);
                        remaining -= read;
                    }
                }
                var digest = Convert.ToHexStringLower(hash.GetHashAndReset());
                using var scanCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // During the scan the client must stay silent: any byte or disconnect cancels it.
                var monitor = WatchDisconnect(pipe, scanCancel);
                ScanResult result;
                try
                {
                    result = await scanner.Scan(snapshot, digest, length, scanCancel.Token);
                }
                finally
                {
                    // The monitor's pending read ends only on cancellation or input, so cancelling
                    // it first keeps the await from hanging.
                    await scanCancel.CancelAsync();
                    try { await monitor; } catch (OperationCanceledException) { }
                }
                // If engine operations failed because the host's own antivirus deleted the snapshot, the file vanishing is
                // the decisive evidence -- say that plainly instead of reporting a generic engine error.
                if (result.Verdict == "error" && HostBlock.Removed(snapshot)) result = result with { Message = HostBlock.Message };
                // Deletion has to follow the HostBlock check above, because a file already deleted
                // here would always look removed. The slot is released before sending, so the next
                // scan need not wait for this reply.
                DeleteSnapshot(snapshot);
                snapshot = null;
                scanSlot.Release();
                hasSlot = false;
                await Wire.Send(pipe, new { type = "result", result }, ct);
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or JsonException or InvalidDataException or InvalidOperationException or KeyNotFoundException or UnauthorizedAccessException or FormatException)
            {
                // Only these exception types end a request quietly. Any other type escapes Handle
                // and faults its task.
                logger.LogDebug("Request ended: {Reason}", error.GetType().Name);
            }
            finally
            {
                if (snapshot is not null) DeleteSnapshot(snapshot);
                if (hasSlot) scanSlot.Release();
            }
        }
    }

    /// <summary>
    /// Deletion failures are logged as a warning and otherwise ignored, so cleanup never throws.
    /// </summary>
    private void DeleteSnapshot(string snapshot)
    {
        try
        {
            File.Delete(snapshot);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Could not remove a temporary scan snapshot.");
        }
    }

    /// <summary>
    /// Finishes when the client sends a byte or the pipe closes; EndOfStreamException is an
    /// IOException. If the caller cancels first, the OperationCanceledException propagates to the
    /// caller. In every case the finally block cancels the shared source.
    /// </summary>
    private static async Task WatchDisconnect(Stream pipe, CancellationTokenSource cancellation)
    {
        try
        {
            await pipe.ReadExactlyAsync(new byte[1], cancellation.Token);
        }
        catch (IOException)
        {
        }
        finally
        {
            await cancellation.CancelAsync();
        }
    }

    /// <summary>
    /// Unless the client opted in, "engine_starting" is reported as "engine_error". Every other
    /// state passes through unchanged.
    /// </summary>
    private static EngineStatus Status(EngineStatus value, bool startingStatus) => !startingStatus && value.State == "engine_starting"
        ? value with { State = "engine_error" }
        : value;
}
