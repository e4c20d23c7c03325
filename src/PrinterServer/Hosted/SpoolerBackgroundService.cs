/*
 * Hosted service that, when SpoolerSettings.Active is true, starts the channel service and polls
 * the Windows spooler for failed jobs on a timer. On each tick, WMIService.GetErrorPrintJobs
 * deletes the failed jobs and returns them. Each returned job is serialized to JSON and written to
 * the channel service to be printed again. _retryCollection counts attempts per
 * printer-and-document key and drops the key once AmountOfRetry is reached. A counter stops
 * overlapping timer ticks from running the work at the same time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PrinterServer.Configuration;
using PrinterServer.Models;
using PrinterServer.Services;

namespace PrinterServer.Hosted;

using Microsoft.Extensions.Hosting;

public class SpoolerBackgroundService : IHostedService, IDisposable
{
    private readonly ChannelService _channelService;
    private readonly WMIService _wmiService;
    private readonly SpoolerSettings _settings;
    private readonly ILogger<SpoolerBackgroundService> _logger;
    /// <summary>
    /// Keyed by ErrorJob.Id, which is printer name plus document name, so repeated failures of the
    /// same document on the same printer share one counter.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _retryCollection;

    private Timer? _timer;


    public SpoolerBackgroundService(ChannelService channelService, WMIService wmiService, IOptions<SpoolerSettings> options, ILogger<SpoolerBackgroundService> logger)
    {
        _channelService = channelService;
        _wmiService = wmiService;
        _settings = options.Value;
        _logger = logger;
        _retryCollection = new ConcurrentDictionary<string, int>();
    }


    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_settings.Active)
        {
            // Runs detached on the thread pool, so StartAsync does not wait for the channel
            // service to start.
            _ = Task.Run(async () => { await StartServiceAsync(); });
            // The first tick fires immediately and later ones every IntervallInSeconds. The
            // interval is read once from the settings captured in the constructor. An interval of
            // 0 makes the timer fire only once.
            _timer = new Timer(async state => { await SpoolerManagementAsync(); }, null, TimeSpan.Zero,
                TimeSpan.FromSeconds(_settings.IntervallInSeconds));
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Reentrancy guard. The tick that increments it to 1 does the work, and any tick arriving
    /// meanwhile sees 2 or more and returns at once.
    /// </summary>
    private int executionCount = 0;

    private async Task SpoolerManagementAsync()
    {
        int result = Interlocked.Increment(ref executionCount);
        if (result > 1) { return; }

        _logger.LogDebug("executing spooler management");
        try
        {
            List<ErrorJob> failedJobs = _wmiService.GetErrorPrintJobs();
            foreach (ErrorJob job in failedJobs)
            {
                _logger.LogDebug("job with error status for document >> " + job.DocumentName);

                // Example with AmountOfRetry 3: the first failure stores 1 and reprints, and the
                // next two raise it to 2 and 3 with a reprint each. The fourth finds 3, which is
                // not below 3, so it drops the key without reprinting, and a fifth failure starts
                // again at 1.
                if (_retryCollection.TryGetValue(job.Id, out int retry))
                {

                    _logger.LogDebug($"{job.Id} was retried to print {retry} times");
                    if (retry < _settings.AmountOfRetry)
                    {
                        retry++;

                        _logger.LogDebug($"try to print {job.Id} again. trial {retry}");
                        // Remove followed by TryAdd replaces the stored count; only the guarded
                        // tick touches the dictionary.
                        _retryCollection.Remove(job.Id,out _);
                        _retryCollection.TryAdd(job.Id, retry);
                        // System.Text.Json also writes the get-only Id alongside PrinterName,
                        // DocumentName and JobId.
                        await _channelService.WriteAsync(JsonSerializer.Serialize(job));
                    }
                    else
                    {
                        _retryCollection.Remove(job.Id, out _);
                      
                    }
                }
                else
                {
                    _logger.LogDebug("try to print " + job.Id + " again. trial 1");
                    _retryCollection.TryAdd(job.Id, 1);
                    await _channelService.WriteAsync(JsonSerializer.Serialize(job));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
        }

        // A plain reset after the work reopens the guard for the next tick; it is also reached
        // after a caught exception, so one failure does not block later ticks.
        executionCount = 0;
        await Task.CompletedTask;
    }

    public async Task StartServiceAsync()
    {
        await _channelService.StartAsync();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stops further ticks; a tick already running still finishes.
        _timer?.Change(Timeout.Infinite, 0);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
