// The desktop client's part over the pipe IxneVik.v1, and no more: a hello with a fresh nonce,
// the check of the service's proof, then one scan or one definitions update.
// Usage: dotnet run examples/client.cs -- KEY_FILE [scan FILE | update]
// Reflection-based JSON for the anonymous messages, which native AOT, the default here, disables.
#:property PublishAot=false
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length is < 1 or > 3 || args.Length > 1 && !(args[1] == "scan" && args.Length == 3 || args[1] == "update" && args.Length == 2))
{
    Console.Error.WriteLine("uso: dotnet run examples/client.cs -- CLAVE [scan ARCHIVO | update]");
    return 2;
}
var key = File.ReadAllBytes(args[0]);
var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
using var pipe = new NamedPipeClientStream(".", "IxneVik.v1", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
pipe.Connect(10_000);
Send(new { protocol = 1, action = "hello", nonce, startingStatus = true });
var hello = Read();
// The service proves that it holds the same key: HMAC-SHA256 of the nonce, in lowercase hex.
if (hello?["proof"]?.GetValue<string>() != Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(nonce))))
{
    Console.Error.WriteLine("La prueba del servicio no coincide con la clave.");
    return 1;
}
// Messages are printed with their accents rather than as escapes.
var print = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
Console.WriteLine(hello["status"]?.ToJsonString(print));
if (args.Length == 1) return 0;
if (args[1] == "update")
{
    Send(new { action = "update_definitions" });
}
else
{
    using var file = File.OpenRead(args[2]);
    Send(new { action = "scan", length = file.Length });
    // No byte of the file may be sent before the service answers ready.
    if (Read()?["type"]?.GetValue<string>() != "ready")
    {
        Console.Error.WriteLine("El servicio rechazó el análisis.");
        return 1;
    }
    file.CopyTo(pipe);
}
Console.WriteLine(Read()?.ToJsonString(print) ?? "El servicio cerró la conexión.");
return 0;

void Send(object message)
{
    pipe.Write(JsonSerializer.SerializeToUtf8Bytes(message));
    pipe.WriteByte((byte)'\n');
    pipe.Flush();
}

// One newline-terminated JSON message; null when the service closed the connection.
JsonNode? Read()
{
    var line = new MemoryStream();
    int next;
    while ((next = pipe.ReadByte()) is not (-1 or '\n')) line.WriteByte((byte)next);
    return next == -1 ? null : JsonNode.Parse(line.ToArray());
}
