/*
 * Failed spooler job; Id joins printer and document name, e.g. "P1_report.pdf", and ignores JobId.
 */
namespace PrinterServer.Models
{
    public class ErrorJob
    {
        public string DocumentName { get; set; }
        public string PrinterName { get; set; } 

        public string JobId { get; set; }

        public string Id { get { return PrinterName + "_" + DocumentName; } }

    }
}
