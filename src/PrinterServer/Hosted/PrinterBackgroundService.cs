/*
 * Hosted service that connects three websocket services in the background when the host starts and
 * keeps retrying until all three succeed. StartAsync hands StartServiceAsync to the thread pool
 * and returns at once, so host start-up does not wait for the connections. If any connect fails,
 * the printer health check is marked unhealthy, the error is logged, and after two seconds all
 * three connects are tried again. StopAsync and Dispose do nothing.
 */
using PrinterServer.Services;
using Microsoft.Extensions.Hosting;
using PrinterServer.Health;

namespace PrinterServer.Hosted
{
    public class PrinterBackgroundService : IHostedService, IDisposable
    {
        private readonly WebsocketService _websocketService;
        private readonly WebsocketEscPosService _websocketEscPosService;
        private readonly WebsocketHobexService _websocketHobexService;
        private readonly ILogger<PrinterBackgroundService> _logger;
        private readonly PrinterHealthCheck _healthCheck;

        public PrinterBackgroundService(WebsocketService websocketService, WebsocketEscPosService websocketEscPosService, WebsocketHobexService websocketHobexService, ILogger<PrinterBackgroundService> logger, PrinterHealthCheck printerHealthCheck)
        {
            _websocketService = websocketService;
            _logger = logger;
            _healthCheck = printerHealthCheck;
            _websocketEscPosService = websocketEscPosService;
            _websocketHobexService = websocketHobexService;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
          // The task is discarded rather than awaited, so the host never observes its outcome.
          _ = Task.Run(async () =>
            {
                await StartServiceAsync();
            } );
          await Task.CompletedTask;
        }

        private async Task StartServiceAsync()
        {
            try
            {
                // WhenAll faults if any one connect faults, so a single failure sends every
                // service, including ones that already connected, through ConnectAsync again.
                await Task.WhenAll(_websocketService.ConnectAsync(), _websocketEscPosService.ConnectAsync(),_websocketHobexService.ConnectAsync());
            }
            catch (Exception ex)
            {
                _healthCheck.ConnectionEstablished = false;
                Console.WriteLine(ex.Message);
                _logger.LogError(ex.Message);
                await Task.Delay(2000);
                // The retry is a recursive call with no attempt limit; each failed attempt stays
                // on the async chain until a later attempt succeeds.
                await StartServiceAsync();
            }
            // Also reached after each caught failure once the nested retry returns, so the message
            // prints once for every attempt made.
            Console.WriteLine("background service done");
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
         
        }
    }
}
