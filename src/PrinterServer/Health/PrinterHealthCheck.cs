/*
 * Health check that reports the printer websocket connection from a flag that other code sets
 * through ConnectionEstablished.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace PrinterServer.Health
{
    public class PrinterHealthCheck : IHealthCheck
    {

        /// <summary>
        /// Volatile, so a write made on a connecting thread is seen by health-check calls on other
        /// threads without a lock.
        /// </summary>
        private volatile bool _isConnected;

        public PrinterHealthCheck() { }

        public bool ConnectionEstablished
        {
            get { return _isConnected; }
            set { _isConnected = value; }
        }

        /// <summary>
        /// Healthy only while the flag is true; PrinterBackgroundService clears it whenever a
        /// connect attempt fails.
        /// </summary>
        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (_isConnected)
            {
                return Task.FromResult(HealthCheckResult.Healthy("Websocket connection established"));
            }

            return Task.FromResult(HealthCheckResult.Unhealthy("Websocket NOT connected yet"));
        }
    }
}
