/*
 * Queries the Windows spooler through WMI, using the Win32_Printer and Win32_PrintJob classes, to
 * summarize, list, find and delete print jobs. Each method builds a new ManagementObjectSearcher
 * and walks the whole result, filtering in code rather than in the query, except for the
 * document-name lookup. A job's Name is split on commas into printer name and job id, e.g. "P1,12"
 * gives printer "P1" and id 12, and printer names are compared case-insensitively. A job counts as
 * failed when its Status is "error" in any case and its JobStatus contains "Fehler" or "Error".
 * GetErrorPrintJobs, called by the spooler service on each tick, deletes such jobs as it reports
 * them.
 */
using System.Collections.Specialized;
using Microsoft.AspNetCore.Mvc;
using PrinterServer.Models;
using System.Management;


namespace PrinterServer.Services
{
  
    public class WMIService
    {
        /// <summary>
        /// gets an overview of the spooler
        /// </summary>
        /// <returns>an instance of SpoolerOverview</returns>
        public SpoolerOverview GetOverview()
        {
            // Both lists start empty, so callers can iterate them even when WMI returns no
            // printers or jobs.
            SpoolerOverview spoolerOverview = new SpoolerOverview();
            spoolerOverview.PrinterStates = new List<PrinterState>();    
            spoolerOverview.JobStates = new List<JobState>();
            
            string pSQuery = "SELECT * FROM Win32_Printer";
            ManagementObjectSearcher searchPrint = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrint.Get();
            spoolerOverview.TotalAmountOfPrinter = pSAll.Count;
            foreach (ManagementObject MO in pSAll)
            {
               // May be null when Status has no value, hence the null checks. "OK" in any case
               // counts as active and "Error" as error; any other text only adds to the total and
               // the list.
               string status = GetStatusOrEmpty(MO);

                if(status != null && status.ToLower().Equals("ok"))
                {
                    spoolerOverview.AmountOfActivePrinter++;
                }else if (status != null && status.ToLower().Equals("error"))
                {
                    spoolerOverview.AmountOfErrorPrinter++;
                }

                spoolerOverview.PrinterStates.Add(new PrinterState() { Name = MO.Properties["Name"].Value.ToString(), Status = status });
            }
            
            pSQuery = "SELECT * FROM Win32_PrintJob";
            searchPrint = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection searchPrintJobs = searchPrint.Get();
            spoolerOverview.TotalAmountOfJobs = searchPrintJobs.Count;
            foreach (ManagementObject job in searchPrintJobs)
            {
                string status = GetStatusOrEmpty(job);

                string jobStatus = job.Properties["JobStatus"]?.Value?.ToString();
                // Joins both fields, e.g. "Error - Error", or "OK - " when JobStatus is null.
                JobState jobState = new JobState() { Status = status + " - " + jobStatus };

                // Same failure test as GetErrorPrintJobs, accepting both the German word "Fehler"
                // and the English "Error" in JobStatus.
                if(status != null && status.ToLower().Equals("error") && jobStatus != null)
                {
                    if (jobStatus.Contains("Fehler") || jobStatus.Contains("Error")) {  spoolerOverview.AmountOfErrorJobs++; }
                }

                jobState.Name = job.Properties["Name"].Value.ToString();
                jobState.DocumentName = job.Properties["Document"].Value.ToString();
                spoolerOverview.JobStates.Add(jobState);
            }

            return spoolerOverview;
        }



        /// <summary>
        /// gets all installed printers
        /// </summary>
        /// <returns>collection of printer</returns>
        public StringCollection GetPrintersCollection()
        {
            StringCollection printers = new StringCollection();
            string pSQuery = "SELECT * FROM Win32_Printer";
            ManagementObjectSearcher searchPrint = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrint.Get();
            foreach (ManagementObject MO in pSAll)
            {
                // Adds every printer name in WMI order, and also writes each one with its status
                // to the console.
                printers.Add(MO.Properties["Name"].Value.ToString());
                Console.WriteLine("printer " + MO.Properties["Name"].Value.ToString() + " with status " + GetStatusOrEmpty(MO));
            }

            return printers;
        }

        /// <summary>
        /// gets all printer with status error
        /// </summary>
        public StringCollection GetErrorPrinter()
        {
            StringCollection printers = new StringCollection();
            string pSQuery = "SELECT * FROM Win32_Printer";
            ManagementObjectSearcher searchPrint = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrint.Get();
            foreach (ManagementObject MO in pSAll)
            {
                string status = GetStatusOrEmpty(MO);
                // Printers with no Status value are skipped; the ToLower comparison makes "Error"
                // and "ERROR" both count.
                if (status != null)
                {
                    if (status.ToLower().Equals("error"))
                    {
                        printers.Add(MO.Properties["Name"].Value.ToString());
                    }
                }
            }

            return printers;
        }

        /// <summary>
        /// gets the printJob of a specific printer by jobId
        /// </summary>
        /// <param name="printerName">printerName</param>
        /// <param name="printJobId">jobId</param>
        /// <returns>an instance of printJobId win32 object</returns>
        public ManagementObject getPrintJobByJobId(String printerName, int printJobId)
        {
            string pSQuery = "SELECT * FROM Win32_PrintJob";
            ManagementObjectSearcher searchPrintJobs = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrintJobs.Get();
            foreach (ManagementObject job in pSAll)
            {
                // Example: Name "P1,12" gives part 0 "P1", which is compared case-insensitively
                // with printerName, and part 1, which is parsed to 12 only for jobs on that
                // printer.
                string nameProp = job.Properties["Name"].Value.ToString();
                string jobPrinterName = nameProp.Split(',')[0];
                if (string.Compare(jobPrinterName, printerName, true) == 0)
                {
                    int jobPrintId = Convert.ToInt32(nameProp.Split(',')[1]);
                    if (jobPrintId == printJobId)
                    {
                      return job;
                    }
                }
            }
            // Null when no job on that printer has the requested id.
            return null;
        }

        public ManagementObject getPrintJobByDocumentName(String printerName, string documentName)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added before
            // each quote is not doubled again; a null name becomes an empty string in the query.
            string escapedDocumentName = (documentName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string pSQuery = "SELECT * FROM Win32_PrintJob Where Document = '" + escapedDocumentName + "'";
            ManagementObjectSearcher searchPrintJobs = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrintJobs.Get();
            foreach (ManagementObject job in pSAll)
            {
                string document = job.Properties["Document"].Value.ToString();
               // The query already filters by document; this exact, case-sensitive comparison
               // returns the first job whose Document equals the given name.
               if(documentName.Equals(document))
                {
                    return job;
                }

                
            }
            // Null when no job matches.
            return null;

        }

        public string GetStatusOrEmpty(ManagementObject? mo)
        {
            // An empty string is returned only for a null object; a Status with no value gives
            // null, so callers check for null.
            if (mo == null) { return string.Empty; }
            return mo.Properties["Status"]?.Value?.ToString();
        }

        public bool CancelPrintJob(String printerName, int printJobID)
        {
            // Becomes true only when a matching job is deleted; false means no job on that printer
            // had the id.
            bool success = false;
            string pSQuery = "SELECT * FROM Win32_PrintJob";
            ManagementObjectSearcher searchPrintJobs = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrintJobs.Get();
            foreach (ManagementObject job in pSAll)
            {
                string nameProp = job.Properties["Name"].Value.ToString();
                string jobPrinterName = nameProp.Split(',')[0];
                // Every job's Name is split and its id parsed before the match test, so each job's
                // Name must have an integer after the first comma for the call to succeed.
                int jobPrintId = Convert.ToInt32(nameProp.Split(',')[1]);
                string document = job.Properties["Document"].Value.ToString();
                if (string.Compare(jobPrinterName, printerName, true) == 0 && jobPrintId == printJobID)
                {
                    // Removes the job from the spooler queue; the break stops after the first
                    // match.
                    job.Delete();
                    success = true;
                    break;
                }
            }
            return success;
        }


        public StringCollection GetPrintJobsByPrinter(String printerName)
        {
            // Collects the id part of each matching job's Name as unparsed text and writes id,
            // status and document to the console.
            StringCollection jobIds = new StringCollection();
            string pSQuery = "SELECT * FROM Win32_PrintJob";
            ManagementObjectSearcher searchPrintJobs = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrintJobs.Get();
            foreach (ManagementObject job in pSAll)
            {
                string nameProp = job.Properties["Name"].Value.ToString();
                string jobPrinterName = nameProp.Split(',')[0];
                string jobPrintId = nameProp.Split(',')[1];
                string document = job.Properties["Document"].Value.ToString();
                string status = GetStatusOrEmpty(job);
                if (string.Compare(jobPrinterName, printerName, true) == 0)
                {
                    jobIds.Add(jobPrintId);
                    Console.WriteLine(jobPrintId + " " + status + " " + document);
                }
            }
            return jobIds;
        }

        public List<ErrorJob> GetErrorPrintJobs()
        {


            // Collects jobs that pass the failure test, deleting each one from the spooler as it
            // is found.
            List<ErrorJob>errorJobs = new List<ErrorJob>();
            string pSQuery = "SELECT * FROM Win32_PrintJob";
            ManagementObjectSearcher searchPrintJobs = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrintJobs.Get();
            foreach (ManagementObject job in pSAll)
            {
                string status = GetStatusOrEmpty(job);
               
                if (status != null)
                {
                    if (status.ToLower().Equals("error"))
                    {

                        string jobStatus = job.Properties["JobStatus"]?.Value?.ToString();
                        if (jobStatus != null)
                        {
                            if(jobStatus.Contains("Fehler") || jobStatus.Contains("Error")) {
                                string nameProp = job.Properties["Name"].Value.ToString();
                                string jobPrinterName = nameProp.Split(',')[0];
                                string jobPrintId = nameProp.Split(',')[1];
                                string document = job.Properties["Document"].Value.ToString();
                                // Deleted before the record is returned, so callers receive a
                                // description of a job that is gone; SpoolerBackgroundService
                                // queues it again through the channel service.
                                job.Delete();
                                  
                                Console.WriteLine($"Deleted job {jobPrintId} for document {document} at printer {jobPrinterName}");
                                // JobId keeps the textual id from Name; ErrorJob.Id ignores it and
                                // uses printer and document.
                                errorJobs.Add(new ErrorJob() { PrinterName = jobPrinterName, JobId = jobPrintId, DocumentName= document });
                            }
                        }
                        
                       
                    }
                }
            }
            
            return errorJobs;
        }


        /// <summary>
        /// will be able to delete a failed print job for a specified printer
        /// </summary>
        /// <param name="printerName">printer's name</param>
        public List<ErrorJob> GetErrorPrintJobsByPrinterAndCancelJobs(String printerName)
        {
            // Applies the same failure test and deletion as GetErrorPrintJobs, limited to one
            // printer, and dumps every property of each job on that printer to the console.
            List<ErrorJob> errorJobs = new List<ErrorJob>();
            string pSQuery = "SELECT * FROM Win32_PrintJob";
            ManagementObjectSearcher searchPrintJobs = new ManagementObjectSearcher(pSQuery);
            ManagementObjectCollection pSAll = searchPrintJobs.Get();
            foreach (ManagementObject job in pSAll)
            {
               
                // Split for every job before the printer filter, so each job's Name must contain a
                // comma.
                string nameProp = job.Properties["Name"].Value.ToString();
                string jobPrinterName = nameProp.Split(',')[0];
                string jobPrintId = nameProp.Split(',')[1];
                string? document = job.Properties["Document"]?.Value.ToString();
               
                    if (string.Compare(jobPrinterName, printerName, true) == 0)
                    {
                        string? status = GetStatusOrEmpty(job);
                    Console.WriteLine($"status von {jobPrintId} ist {status} ");
                    foreach (PropertyData prop in job.Properties)
                    {
                        Console.WriteLine($"{prop.Name}: {prop.Value}");
                    }


                    if (status != null) {
                            if (status.ToLower().Equals("error"))
                            {
                                  
                                string jobStatus = job.Properties["JobStatus"]?.Value?.ToString();
                                if (jobStatus != null)
                                {
                                    if(jobStatus.Contains("Fehler") || jobStatus.Contains("Error")) {
                                        job.Delete();

                                        Console.WriteLine($"Deleted job {jobPrintId} for document {document} at printer {printerName}");
                                        // Stores the caller's printerName, which can differ in
                                        // case from the WMI name because matching ignores case.
                                        errorJobs.Add(new ErrorJob() { PrinterName = printerName, JobId = jobPrintId, DocumentName = document });
                                    }
                                }
                                
                            }
                        }
                    }
                   
                    
                
              
            }

            return errorJobs;
        }

    }
}
