// Stand-in for the cash-register server that PrinterServer connects to (WebsocketSettings.BaseDomain).
// It serves ws://<host>/registrierkassa/ws/printer, /printer-escpos and /hobex. Each command, given as
// an argument or a line on standard input, is sent to the clients of one socket (held until one connects):
//   printer <printer name> <file>   50 bytes printer name padded with spaces, then the file (PDF or image)
//   escpos <host:port> <file>       50 bytes host:port padded with spaces, then the raw ESC/POS bytes
//   hobex <HobexEvent as JSON>      the JSON as a text message
// Every message that comes back is written to standard output as "<socket>: <text>".
using System.Net.WebSockets;
using System.Text;

var sockets = new Dictionary<string, List<WebSocket>> { ["printer"] = new(), ["printer-escpos"] = new(), ["hobex"] = new() };
var pending = sockets.Keys.ToDictionary(name => name, _ => new Queue<(byte[] Data, WebSocketMessageType Type)>());
var sendLock = new SemaphoreSlim(1);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
var app = builder.Build();
app.UseWebSockets();

app.Map("/registrierkassa/ws/{name}", async (HttpContext context, string name) =>
{
    if (!context.WebSockets.IsWebSocketRequest || !sockets.ContainsKey(name))
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    Console.WriteLine(name + ": connected");
    lock (sockets) { sockets[name].Add(socket); }
    await FlushAsync(name);
    var buffer = new byte[65536];
    var message = new MemoryStream();
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            Console.WriteLine(name + ": " + Encoding.UTF8.GetString(message.ToArray()));
            message.SetLength(0);
        }
    }
    catch (Exception) { }
    lock (sockets) { sockets[name].Remove(socket); }
    Console.WriteLine(name + ": disconnected");
});

await app.StartAsync();
Console.WriteLine("listening on " + string.Join(", ", app.Urls));
foreach (var command in args.Where(a => a.Contains(' ')))
{
    await CommandAsync(command);
}
string? line;
while ((line = await Console.In.ReadLineAsync()) != null)
{
    await CommandAsync(line);
}
await app.WaitForShutdownAsync();

async Task CommandAsync(string command)
{
    var parts = command.Trim().Split(' ', 2);
    try
    {
        switch (parts[0])
        {
            case "printer":
            case "escpos":
                var cut = parts[1].LastIndexOf(' ');
                var header = Encoding.UTF8.GetBytes(parts[1][..cut].PadRight(50));
                var data = header.Concat(File.ReadAllBytes(parts[1][(cut + 1)..])).ToArray();
                Enqueue(parts[0] == "printer" ? "printer" : "printer-escpos", data, WebSocketMessageType.Binary);
                break;
            case "hobex":
                Enqueue("hobex", Encoding.UTF8.GetBytes(parts[1]), WebSocketMessageType.Text);
                break;
            default:
                Console.WriteLine("unknown command: " + command);
                return;
        }
        await FlushAsync(parts[0] == "escpos" ? "printer-escpos" : parts[0]);
    }
    catch (Exception ex)
    {
        Console.WriteLine("cannot send " + command + ": " + ex.Message);
    }
}

void Enqueue(string name, byte[] data, WebSocketMessageType type)
{
    lock (sockets) { pending[name].Enqueue((data, type)); }
}

async Task FlushAsync(string name)
{
    await sendLock.WaitAsync();
    try
    {
        while (true)
        {
            List<WebSocket> clients;
            (byte[] Data, WebSocketMessageType Type) message;
            lock (sockets)
            {
                clients = sockets[name].Where(s => s.State == WebSocketState.Open).ToList();
                if (clients.Count == 0 || !pending[name].TryDequeue(out message)) return;
            }
            foreach (var client in clients)
            {
                await client.SendAsync(message.Data, message.Type, true, CancellationToken.None);
            }
            Console.WriteLine(name + ": sent " + message.Data.Length + " bytes");
        }
    }
    finally
    {
        sendLock.Release();
    }
}
