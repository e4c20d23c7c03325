/*
 * Owns the single outbound web socket to the register's hobex endpoint. ConnectAsync must run
 * before SendAsync. Each connect replaces the socket and marks the hobex health check as
 * connected, and sends from concurrent callers are serialised by a one-slot semaphore.
 */
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Options;
using PrinterServer.Configuration;
using PrinterServer.Health;

namespace PrinterServer.Services;

/// <summary>
/// Holds the payment web socket, which WebsocketHobexService reads and HobexService answers through.
/// </summary>
public class HobexWebsocketClientService
{
    private readonly WebsocketSettings _settings;
    private readonly HobexHealthCheck _hobexHealthCheck;
    /// <summary>
    /// With an initial count of 1, one sender proceeds at a time and the others wait their turn
    /// asynchronously.
    /// </summary>
    private readonly SemaphoreSlim _sendSemaphore = new SemaphoreSlim(1);

    public HobexWebsocketClientService(IOptions<WebsocketSettings> options, HobexHealthCheck hobexHealthCheck)
    {
        _settings = options.Value;
        _hobexHealthCheck = hobexHealthCheck;
    }

    public ClientWebSocket? ClientWebSocket { get; private set; }

    public async Task ConnectAsync()
    {
        // An open socket is closed with a handshake before being replaced; a socket in any other
        // state is just disposed.
        if (ClientWebSocket != null && ClientWebSocket.State == WebSocketState.Open)
        {
            await ClientWebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "normal", CancellationToken.None);
        }

        ClientWebSocket?.Dispose();
        ClientWebSocket = new ClientWebSocket();
        var url = "ws://" + _settings.BaseDomain + "/registrierkassa/ws/hobex";
        Console.WriteLine("try to connect to websocket-url " + url);

        await ClientWebSocket.ConnectAsync(new Uri(url), CancellationToken.None);
        Console.WriteLine("connected...");
        // This is set only after the connect succeeds; a failed connect throws and leaves the flag
        // as it was.
        _hobexHealthCheck.ConnectionEstablished = true;
    }

    /// <summary>
    /// Sends one text message; a web socket takes one send at a time.
    /// </summary>
    public async Task SendAsync(string message)
    {
        await _sendSemaphore.WaitAsync();
        try
        {
            await ClientWebSocket!.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendSemaphore.Release();
        }
    }
}
