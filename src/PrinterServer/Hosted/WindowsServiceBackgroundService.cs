/*
 * BackgroundService that logs its start time, then waits in one-second delays until the host
 * signals stopping; it does no other work.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrinterServer.Services;

namespace PrinterServer.Hosted;

public class WindowsServiceBackgroundService : BackgroundService
{
    private readonly ILogger<WindowsServiceBackgroundService> _logger;



    public WindowsServiceBackgroundService(ILogger<WindowsServiceBackgroundService> logger)
    {

        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Worker running at: {time}", DateTimeOffset.Now);

        while (!stoppingToken.IsCancellationRequested)
        {

           
            // When stoppingToken is cancelled, Task.Delay throws OperationCanceledException, which
            // BackgroundService treats as a normal shutdown.
            await Task.Delay(1000, stoppingToken);
        }
    }
}
