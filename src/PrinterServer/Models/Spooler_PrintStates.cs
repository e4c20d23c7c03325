/*
 * Status rows for SpoolerOverview: a job's name, document and combined status text, and a
 * printer's name and status.
 */
namespace PrinterServer.Models
{

    public class JobState
    {
        public string Name { get; set; }
        public string DocumentName { get; set; }
        public string Status { get; set; }
    }

    public class PrinterState
    {
        public string Name { get; set; }
        public string Status { get; set; }
    }
}
