/*
 * Snapshot of the Windows spooler filled by WMIService.GetOverview, holding job and printer
 * totals, error and active counts, and per-item status lists.
 */
namespace PrinterServer.Models
{
    public class SpoolerOverview
    {

        
        public int AmountOfErrorJobs { get; set; }
        public int TotalAmountOfJobs { get; set; }
        public List<JobState> JobStates { get; set; }

        public int AmountOfActivePrinter { get; set; }

        public int AmountOfErrorPrinter { get; set; }
        public int TotalAmountOfPrinter { get; set; }
        public List<PrinterState> PrinterStates { get; set; }


    }
}
