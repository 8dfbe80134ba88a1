/*
 * Runs the built service as a separate process in console mode and talks to it only over its named
 * pipe, as a client would. Every exchange opens a fresh connection and sends hello with a random
 * nonce, then checks the HMAC proof before any other request. Scan then sends a length, waits for
 * a ready header and writes the bytes. The service is killed together with its process tree
 * whatever the outcome.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxneVik.Service;

namespace IxneVik.Tests;

public class ServiceTests
{
    [Fact]
    public async Task ServiceAnswersTheClientOverThePipe()
    {
        var key = File.ReadAllBytes(DevSetup.Config.TokenPath);
        var start = new ProcessStartInfo("dotnet",
            [typeof(PipeWorker).Assembly.Location, "--console", "--config", Path.Combine(DevSetup.Folder, "service.json")])
        {
            RedirectStandardOutput = true,
        };
        using var service = Process.Start(start)!;
        // Standard output is redirected, so it is drained asynchronously to keep the service from
        // blocking on a full buffer.
        service.BeginOutputReadLine();
        try
        {
            // The first hello may come before the service's first update has filled the database.
            var timer = Stopwatch.StartNew();
            while (true)
            {
                var (pipe, status) = await Hello(key);
                await pipe.DisposeAsync();
                if (status.GetProperty("state").GetString() == "ready") break;
                Assert.True(timer.Elapsed < TimeSpan.FromSeconds(90), "The engine never became ready.");
                await Task.Delay(500);
            }
            Assert.Equal("clean", (await Scan(key, "nothing here"u8.ToArray(), 12))?.GetProperty("verdict").GetString());
            Assert.Equal("infected", (await Scan(key, DevSetup.Marker, DevSetup.Marker.Length))?.GetProperty("verdict").GetString());
            // A declared length one byte over Wire.MaxFileBytes must be refused before any content
            // is sent, so Scan sees no ready header and returns null.
            Assert.Null(await Scan(key, [], Wire.MaxFileBytes + 1));

            var (update, _) = await Hello(key);
            await using (update)
            {
                await Wire.Send(update, new { action = "update_definitions" }, default);
                using var reply = await Wire.ReadHeader(update, default);
                Assert.Equal("definitions_updated", reply?.RootElement.GetProperty("type").GetString());
            }
        }
        finally
        {
            service.Kill(true);
        }
    }

    /// <summary>Connects, says hello and requires the proof that the service holds the key.</summary>
    private static async Task<(NamedPipeClientStream Pipe, JsonElement Status)> Hello(byte[] key)
    {
        // CurrentUserOnly makes the client accept only a pipe server running as the same user, and
        // ConnectAsync waits up to 30 seconds.
        var pipe = new NamedPipeClientStream(".", "IxneVik.v1", PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(30_000);
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        await Wire.Send(pipe, new { protocol = 1, action = "hello", nonce, startingStatus = true }, default);
        using var hello = await Wire.ReadHeader(pipe, default);
        // The expected proof is the lowercase hex HMAC-SHA256 of the nonce's UTF-8 bytes, keyed
        // with the token file's contents.
        Assert.Equal(Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(nonce))),
            hello?.RootElement.GetProperty("proof").GetString());
        // Clone keeps the status usable after the JsonDocument from ReadHeader is disposed on
        // return.
        return (pipe, hello!.RootElement.GetProperty("status").Clone());
    }

    /// <summary>The scan's result, or null when the service ends the connection without ready.</summary>
    private static async Task<JsonElement?> Scan(byte[] key, byte[] content, long length)
    {
        var (pipe, _) = await Hello(key);
        await using (pipe)
        {
            await Wire.Send(pipe, new { action = "scan", length }, default);
            using var ready = await Wire.ReadHeader(pipe, default);
            if (ready is null) return null;
            await pipe.WriteAsync(content);
            using var result = await Wire.ReadHeader(pipe, default);
            return result?.RootElement.GetProperty("result").Clone();
        }
    }
}
