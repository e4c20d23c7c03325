/*
 * Settings read by the spooler background service: poll interval, retry limit and an on/off
 * switch.
 */
namespace PrinterServer.Configuration
{
    public class SpoolerSettings
    {
        public int IntervallInSeconds { get; set; }

        public int AmountOfRetry { get; set; }

        public bool Active { get; set; }
    }
}
