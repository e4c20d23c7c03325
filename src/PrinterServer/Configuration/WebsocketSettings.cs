/*
 * Settings object that carries a single base domain string.
 */
namespace PrinterServer.Configuration
{
    public class WebsocketSettings
    {
        public string BaseDomain { get; set; }
    }
}
