/*
 * Keeps an unbounded in-memory queue of JSON-encoded Print items and reprints each one from disc,
 * in the order written. WriteAsync never waits for room, and StartAsync is the single reader that
 * runs until the app starts stopping.
 */
using System.Text.Json;
using System.Threading.Channels;
using PrinterServer.Models;

namespace PrinterServer.Services;

/// <summary>
/// Queue of documents to print again from disc; each item is a Print as JSON.
/// </summary>
public class ChannelService
{
    private readonly Channel<string> _channel = Channel.CreateUnbounded<string>();
    private readonly PrinterService _printerService;
    private readonly IHostApplicationLifetime _lifetime;

    public ChannelService(PrinterService printerService, IHostApplicationLifetime lifetime)
    {
        _printerService = printerService;
        _lifetime = lifetime;
    }

    public async Task WriteAsync(string item)
    {
        await _channel.Writer.WriteAsync(item);
    }

    public async Task StartAsync()
    {
        // Cancelling ApplicationStopping makes ReadAllAsync throw OperationCanceledException out
        // of StartAsync, and items still queued are then not printed.
        await foreach (var item in _channel.Reader.ReadAllAsync(_lifetime.ApplicationStopping))
        {
            Print? print = JsonSerializer.Deserialize<Print>(item);
            await _printerService.PrintFromDiscAsync(print.PrinterName, print.DocumentName);
        }
    }
}
