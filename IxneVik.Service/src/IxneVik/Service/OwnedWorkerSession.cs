/*
 * Runs one external scanning worker process per session and talks to it over newline-delimited
 * JSON on its standard streams. Start verifies the worker files, builds a private directory and a
 * stripped environment, launches the process, performs a nonce handshake and checks the readiness
 * report before returning the session. Scan writes a JSON header followed by the raw snapshot
 * bytes to standard input and validates the single reply. Three background tasks watch standard
 * output, standard error and process exit, and any anomaly calls Fail, which poisons the session
 * and kills the process tree; DisposeAsync then reaps it and removes the directory.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using IxneVik.EngineWorker;
namespace IxneVik.Service;
internal sealed class OwnedWorkerSession:IAsyncDisposable
{
    private readonly Process process;
    private readonly WorkerJob? job;
    private readonly string directory;
    /// <summary>
    /// 32 random bytes as 64 lowercase hex characters; Identity rejects any worker message that
    /// does not echo this exact value.
    /// </summary>
    private readonly string nonce=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Cancelled by Fail; the pumps and the exit watcher use it to stop and to tell a shutdown
    /// already under way from a new worker failure.
    /// </summary>
    private readonly CancellationTokenSource lifetime=new();
    /// <summary>
    /// Capacity two: the pump uses TryWrite, so a third unread message makes it throw and fail the
    /// session instead of waiting.
    /// </summary>
    private readonly Channel<JsonElement> messages=Channel.CreateBounded<JsonElement>(2);
    private readonly Task outputPump;
    private readonly Task errorPump;
    private readonly Task exitWatch;
    /// <summary>
    /// Serializes DisposeAsync so concurrent calls cannot reap the process or remove the directory
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim stopGate=new(1);
    /// <summary>
    /// Set once by Fail through compare-exchange; any non-null value makes Healthy throw and
    /// CanAccept false.
    /// </summary>
    private Exception? failure;
    /// <summary>
    /// Incremented before each scan request, and the reply must carry the same number; Scan refuses
    /// once it reaches 4095, so a session serves at most 4095 scans.
    /// </summary>
    private int sequence;
    private bool disposed;
    /// <summary>
    /// Set only after exit, pump completion and process disposal all succeed, so a repeated
    /// DisposeAsync skips straight to directory removal.
    /// </summary>
    private bool reaped;
    internal const long WireLimit=Wire.MaxFileBytes;
    internal WorkerReady Ready{get;private set;}
    internal int Pid=>process.Id;
    internal bool CanAccept=>!reaped&&failure is null&&!process.HasExited&&sequence<4095;

    private OwnedWorkerSession(Process process,WorkerJob? job,string directory)
    {
        this.process=process;
        this.job=job;
        this.directory=directory;
        // The pumps start reading as soon as the session exists, so the process must already be
        // running with redirected streams.
        outputPump=PumpOutput();
        errorPump=PumpErrors();
        exitWatch=WatchExit();
    }
    internal static async Task<OwnedWorkerSession> Start(WorkerLaunch launch,CancellationToken ct)
    {
        // Both hashes are checked before any directory is created or anything is launched.
        await WorkerFiles.Verify(launch.Executable,launch.ExecutableHash,ct);
        await WorkerFiles.Verify(launch.Library,launch.LibraryHash,ct);
        WorkerFiles.PrivateDirectory(launch.StateRoot);
        WorkerFiles.RecoverOrphans(launch.StateRoot);
        string directory=Path.Combine(launch.StateRoot,"worker-"+Guid.NewGuid().ToString("N"));
        WorkerJob? job=null;
        Process? process=null;
        OwnedWorkerSession? session=null;
        try
        {
            WorkerFiles.PrivateDirectory(directory);
            // The journal is written before launch and again with the process, so that
            // RecoverOrphans on a later start can end that same process and remove this folder
            // after a crash.
            await WorkerFiles.Journal(directory,null);
            string temp=Path.Combine(directory,"native");
            WorkerFiles.PrivateDirectory(temp);
            string transientDirectory=Path.Combine(directory,"temporary");
            WorkerFiles.PrivateDirectory(transientDirectory);
            // Taken before launch and compared again after the worker reports ready, to detect
            // definition files changing while the engine loads.
            string fingerprint=WorkerFiles.DatabaseFingerprint(launch.Database);
            // Without Windows the worker runs with no job unless the launch demands one, in which
            // case starting is refused.
            if(OperatingSystem.IsWindows())job=WorkerJob.Create();
            else if(launch.RequireWindowsJob)throw new PlatformNotSupportedException("Windows worker job required.");
            ProcessStartInfo info=new(launch.Executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=directory};
            // The child gets only the variables set below, none of the service's own environment.
            info.Environment.Clear();
            if(OperatingSystem.IsWindows())
            {
                string systemRoot=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                info.Environment["SystemRoot"]=systemRoot;
                info.Environment["WINDIR"]=systemRoot;
            }
            // All temporary-file locations, including the bundle extraction base, point into this
            // session's private folder, so removing the directory removes them too.
            foreach(string key in new[]{"TEMP","TMP","TMPDIR","DOTNET_BUNDLE_EXTRACT_BASE_DIR"})info.Environment[key]=transientDirectory;
            foreach(string key in new[]{"DOTNET_EnableDiagnostics","COMPlus_EnableDiagnostics","DOTNET_DbgEnableMiniDump","COMPlus_DbgEnableMiniDump","CORECLR_ENABLE_PROFILING","COR_ENABLE_PROFILING"})info.Environment[key]="0";
            info.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"]="1";
            info.Environment["DOTNET_MULTILEVEL_LOOKUP"]="0";
            if(launch.Prefix is not null)foreach(string argument in launch.Prefix)info.ArgumentList.Add(argument);
            // ArgumentList passes each entry as a separate argument, so paths need no quoting; any
            // Prefix entries come before these.
            foreach(string argument in new[]{"--library="+launch.Library,"--library-sha256="+launch.LibraryHash,"--database="+launch.Database,"--temp="+temp})info.ArgumentList.Add(argument);
            // Last cancellation check before the process exists; after this, cancellation works
            // through the timeout below and cleanup.
            ct.ThrowIfCancellationRequested();
            process=Process.Start(info)??throw new IOException("Worker could not start.");
            job?.Assign(process);
            await WorkerFiles.Journal(directory,process);
            // From here on, failures are cleaned up by the session's DisposeAsync instead of
            // CleanupBeforeSession.
            session=new OwnedWorkerSession(process,job,directory);
            using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(launch.StartupTimeoutMs);
            using CancellationTokenRegistration stop=timeout.Token.Register(()=>session.Fail());
            await session.Send(new{protocol=1,action="hello",nonce=session.nonce},timeout.Token);
            JsonElement ready=await session.Next(timeout.Token);
            session.Identity(ready,"ready");
            // Readiness needs this exact engine version, at least one signature, a maximum length
            // equal to WireLimit and the engine cache reported disabled.
            if(ready.GetProperty("engineVersion").GetString()!="1.5.4"||ready.GetProperty("signatures").GetUInt32()==0||ready.GetProperty("maxLength").GetInt64()!=WireLimit||!ready.GetProperty("engineCacheDisabled").GetBoolean())
                throw new InvalidDataException("Worker readiness rejected.");
            long version=ready.GetProperty("databaseVersion").GetInt64();
            long timestamp=ready.GetProperty("databaseTime").GetInt64();
            // A database time of zero is accepted and becomes a null timestamp below; anything
            // more than one day ahead of now is rejected.
            if(version<0||timestamp<0||timestamp>DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds())
                throw new InvalidDataException("Worker database state rejected.");
            if(WorkerFiles.DatabaseFingerprint(launch.Database)!=fingerprint)
                throw new InvalidDataException("Definitions changed during initialization.");
            session.Ready=new WorkerReady("1.5.4",version,timestamp==0?null:DateTimeOffset.FromUnixTimeSeconds(timestamp),fingerprint);
            session.Healthy();
            return session;
        }
        catch
        {
            // The original error is rethrown after cleanup, unless cleanup itself throws a
            // WorkerCleanupException first.
            if(session is not null)await session.DisposeAsync();
            else await CleanupBeforeSession(process,job,directory);
            throw;
        }
    }
    /// <summary>
    /// Reaps a worker that never got a session object: closes its input, disposes the job, kills
    /// it, waits up to ten seconds, disposes it and removes the directory.
    /// </summary>
    internal static async Task CleanupBeforeSession(Process? process,WorkerJob? job,string directory)
    {
        bool reaped=false;
        async Task Cleanup()
        {
            try
            {
                if(!reaped)
                {
                    if(process is not null)
                    {
                        try
                        {
                            // Closing input first ends the worker's input stream; the stream may
                            // already be unusable, hence the two ignored exception types.
                            process.StandardInput.Close();
                        }
                        catch(Exception ex) when(ex is IOException or InvalidOperationException)
                        {
                        }
                    }
                    job?.Dispose();
                    if(process is not null)
                    {
                        Kill(process);
                        // With no token, WaitAsync throws TimeoutException after ten seconds,
                        // which the outer catch turns into a WorkerCleanupException.
                        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
                        process.Dispose();
                    }
                    reaped=true;
                }
                if(Directory.Exists(directory))await WorkerFiles.RemoveOwnedAfterExit(directory);
            }
            catch
            {
                // The local function itself is passed along; because reaped lives in this closure,
                // calling it again after a successful reap only retries the directory removal.
                throw new WorkerCleanupException(Cleanup,null,null);
            }
        }
        await Cleanup();
    }
    /// <summary>
    /// Any timeout or cancellation during a scan kills the worker through Fail, so after a failed
    /// scan the session cannot be reused.
    /// </summary>
    internal async Task<WorkerResult> Scan(string snapshot,string hash,long length,int timeoutMs,CancellationToken ct)
    {
        Healthy();
        if(length is<0 or>WireLimit||!WorkerFiles.Hash(hash)||sequence>=4095)throw new InvalidDataException("Worker request rejected.");
        Paths.RequireOrdinary(snapshot,false);
        await using FileStream file=new(snapshot,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.Asynchronous|FileOptions.SequentialScan);
        // FileShare.Read keeps writers out while this handle is open, so the bytes streamed below
        // are the ones just hashed; Position is reset because hashing read to the end.
        if(file.Length!=length||Convert.ToHexStringLower(await SHA256.HashDataAsync(file,ct))!=hash)
            throw new InvalidDataException("Snapshot identity changed.");
        file.Position=0;
        using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct,lifetime.Token);
        timeout.CancelAfter(timeoutMs);
        using CancellationTokenRegistration stop=timeout.Token.Register(Fail);
        // Example: on the first scan sequence goes from 0 to 1, and the reply must carry sequence
        // 1.
        int next=++sequence;
        await Send(new{protocol=1,action="scan",nonce,sequence=next,length,sha256=hash},timeout.Token);
        // The raw bytes follow the header line with no delimiter; the header's length is the only
        // marker of where they end.
        await file.CopyToAsync(process.StandardInput.BaseStream,65536,timeout.Token);
        await process.StandardInput.BaseStream.FlushAsync(timeout.Token);
        JsonElement response=await Next(timeout.Token);
        Identity(response,"result");
        if(response.GetProperty("sequence").GetInt32()!=next)throw new InvalidDataException("Worker sequence rejected.");
        JsonElement payload=response.GetProperty("result");
        string verdict=payload.GetProperty("status").GetString()??"";
        string actualHash=payload.GetProperty("sha256").GetString()??"";
        long actualLength=payload.GetProperty("length").GetInt64();
        bool complete=payload.GetProperty("trusted").GetBoolean();
        long duration=payload.GetProperty("elapsedMilliseconds").GetInt64();
        JsonElement detectionValues=payload.GetProperty("detections");
        // A JSON null entry becomes an empty string, which the label length check below rejects.
        if(detectionValues.ValueKind!=JsonValueKind.Array||detectionValues.GetArrayLength()>8)throw new InvalidDataException("Worker detections rejected.");
        string[] detections=detectionValues.EnumerateArray().Select(item=>item.GetString()??"").ToArray();
        // Each label must be 1 to 512 characters with no control characters, and the worker must
        // echo exactly the requested hash and length.
        bool invalid=detections.Any(label=>label.Length is>512 or 0||label.Any(char.IsControl))||actualHash!=hash||actualLength!=length;
        if(!invalid&&duration is<0 or>150000)invalid=true;
        if(!invalid&&verdict is not("clean"or"infected"or"incomplete"or"error"or"skipped"))invalid=true;
        // Clean needs a trusted result with no detections, skipped only an empty file with none,
        // infected at least one label outside the Limited prefixes, and incomplete must not be
        // trusted; error has no extra rule. Example: infected with only "Heuristics.Encrypted.Zip"
        // is rejected.
        if(!invalid&&(verdict=="clean"&&(!complete||detections.Length!=0)||
            verdict=="skipped"&&(length!=0||detections.Length!=0)||
            verdict=="infected"&&!detections.Any(label=>!Limited(label))||
            verdict=="incomplete"&&complete))invalid=true;
        if(invalid)
            throw new InvalidDataException("Worker result rejected.");
        // Checked again so a reply that raced with a failure is not returned as a result.
        Healthy();
        return new WorkerResult(verdict,actualHash,actualLength,detections,complete,duration);
    }
    /// <summary>
    /// Labels with these prefixes alone do not count as evidence for an infected verdict.
    /// </summary>
    private static bool Limited(string name)=>new[]{"Heuristics.Limits.","Heuristics.Encrypted.","Heuristics.Broken."}.Any(prefix=>name.StartsWith(prefix,StringComparison.Ordinal));
    private void Identity(JsonElement value,string type)
    {
        if(value.GetProperty("action").GetString()!=type||value.GetProperty("protocol").GetInt32()!=1||value.GetProperty("nonce").GetString()!=nonce)
            throw new InvalidDataException("Worker identity rejected.");
    }
    private void Healthy(){if(failure is not null||process.HasExited)throw new IOException("Worker unavailable.");}
    /// <summary>
    /// Requests over 8192 bytes are refused before anything reaches the pipe; the newline
    /// terminates each message.
    /// </summary>
    private async Task Send(object value,CancellationToken ct)
    {
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(value);
        if(bytes.Length>8192)throw new InvalidDataException("Worker request bound.");
        await process.StandardInput.BaseStream.WriteAsync(bytes,ct);
        await process.StandardInput.BaseStream.WriteAsync(new byte[]{(byte)'\n'},ct);
        await process.StandardInput.BaseStream.FlushAsync(ct);
    }
    /// <summary>
    /// Checking health first means messages still buffered in the channel are not returned after a
    /// failure.
    /// </summary>
    private async Task<JsonElement> Next(CancellationToken ct){Healthy();return await messages.Reader.ReadAsync(ct);}
    /// <summary>
    /// Splits standard output on newlines and parses each line with a depth limit of eight, cloning
    /// the root so it outlives the disposed document. End of stream, a parse error, a line over
    /// 8192 bytes or a full channel all fail the session unless lifetime was already cancelled.
    /// </summary>
    private async Task PumpOutput()
    {
        try
        {
            using BufferedStream stream=new(process.StandardOutput.BaseStream,8192);
            byte[] one=new byte[1];
            using MemoryStream line=new();
            while(await stream.ReadAsync(one,lifetime.Token)!=0)
            {
                if(one[0]=='\n')
                {
                    using JsonDocument document=JsonDocument.Parse(line.ToArray(),new JsonDocumentOptions{MaxDepth=8});
                    if(!messages.Writer.TryWrite(document.RootElement.Clone()))throw new InvalidDataException("Unsolicited worker output.");
                    line.SetLength(0);
                }
                else
                {
                    if(line.Length>=8192)throw new InvalidDataException("Worker output bound.");
                    line.WriteByte(one[0]);
                }
            }
            if(!lifetime.IsCancellationRequested)Fail();
        }
        catch
        {
            if(!lifetime.IsCancellationRequested)Fail();
        }
    }
    /// <summary>
    /// Any byte on standard error fails the session; a plain end of stream returns and leaves exit
    /// detection to WatchExit.
    /// </summary>
    private async Task PumpErrors()
    {
        try
        {
            byte[] buffer=new byte[1];
            if(await process.StandardError.BaseStream.ReadAsync(buffer,lifetime.Token)>0)Fail();
        }
        catch
        {
            if(!lifetime.IsCancellationRequested)Fail();
        }
    }
    private async Task WatchExit()
    {
        try
        {
            await process.WaitForExitAsync(lifetime.Token);
            if(!lifetime.IsCancellationRequested)Fail();
        }
        catch
        {
            if(!lifetime.IsCancellationRequested)Fail();
        }
    }
    /// <summary>
    /// The compare-exchange keeps the first failure, so repeated calls do not replace it.
    /// </summary>
    private void Fail()
    {
        Interlocked.CompareExchange(ref failure,new IOException("Worker session ended."),null);
        // Completing the channel makes a Next that is waiting for a message end at once instead of
        // waiting for its timeout.
        messages.Writer.TryComplete(failure);
        lifetime.Cancel();
        job?.Dispose();
        Kill(process);
    }
    /// <summary>
    /// Kills the whole process tree; an already exited or inaccessible process raises one of the
    /// two ignored exceptions.
    /// </summary>
    private static void Kill(Process process){try{if(!process.HasExited)process.Kill(true);}catch(Exception ex)when(ex is InvalidOperationException or Win32Exception){}}
    /// <summary>
    /// The step string names the stage in progress when an error occurs and travels in the
    /// WorkerCleanupException; because reaped and disposed are set only after their stages succeed,
    /// a later call repeats only what is unfinished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await stopGate.WaitAsync();
        string step="terminate";
        try
        {
            if(disposed)return;
            if(!reaped)
            {
                Fail();
                step="wait-exit";
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
                step="wait-pumps";
                // Fail has already cancelled lifetime, so the pumps exit without failing the
                // session again.
                await Task.WhenAll(outputPump,errorPump,exitWatch).WaitAsync(TimeSpan.FromSeconds(10));
                step="dispose-process";
                reaped=true;
                process.Dispose();
            }
            step="remove-private-directory";
            await WorkerFiles.RemoveOwnedAfterExit(directory);
            disposed=true;
        }
        catch(Exception ex)
        {
            throw new WorkerCleanupException(null,step,ex);
        }
        finally
        {
            stopGate.Release();
        }
    }
}
