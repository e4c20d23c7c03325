/*
 * Health check that reports the Hobex websocket connection from a flag that other code sets
 * through ConnectionEstablished.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace PrinterServer.Health
{
    public class HobexHealthCheck: IHealthCheck
    {

        /// <summary>
        /// Volatile, so a write made on a connecting thread is seen by health-check calls on other
        /// threads without a lock.
        /// </summary>
        private volatile bool _isConnected;

        public HobexHealthCheck() { }

        public bool ConnectionEstablished
        {
            get { return _isConnected; }
            set { _isConnected = value; }
        }

        /// <summary>
        /// Healthy only while the flag is true; the default false reports Unhealthy until something
        /// sets it.
        /// </summary>
        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (_isConnected)
            {
                return Task.FromResult(HealthCheckResult.Healthy("Websocket hobex connection established"));
            }

            return Task.FromResult(HealthCheckResult.Unhealthy("Websocket hobex NOT connected yet"));
        }
    }
}
