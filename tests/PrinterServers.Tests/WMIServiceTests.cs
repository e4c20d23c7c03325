/*
 * Tests WMIService and PrinterService against a spooler that PrinterServerApp.Spooler writes to a
 * file, returning that file's path. xUnit builds a new instance for each test, so the field
 * rewrites the spooler with the same two printers and three jobs before every test, and the
 * service calls read and change that file. Job names hold the printer name and the job number
 * after a comma. The tests check how the service splits these names, matches printer names without
 * regard to case and removes failed jobs.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PrinterServer.Configuration;
using PrinterServer.Services;
using Xunit;

namespace PrinterServers.Tests;

/// <summary>
/// WMIService and PrinterService against the spooler of the System.Management stand-in.
/// </summary>
public class WMIServiceTests
{
    readonly WMIService _wmiService = new WMIService();
    /// <summary>
    /// PDF is fine and Label is in error; two jobs are in error, the second with a JobStatus not in
    /// English, and the third is printing.
    /// </summary>
    readonly string _spooler = PrinterServerApp.Spooler(new
    {
        Win32_Printer = new[] { new { Name = "PDF", Status = "OK" }, new { Name = "Label", Status = "Error" } },
        Win32_PrintJob = new[]
        {
            new { Name = "PDF, 3", Document = "kassa-A", Status = "Error", JobStatus = "Error" },
            new { Name = "Label, 4", Document = "kassa-B", Status = "Error", JobStatus = "Fehler - Drucken" },
            new { Name = "PDF, 5", Document = "O'Neil\\bill", Status = "OK", JobStatus = "Printing" }
        }
    });

    [Fact]
    public void FailedJobsAreDeletedAndReturnedWithTheirRetryKey()
    {
        var failed = _wmiService.GetErrorPrintJobs();

        // Each id joins the printer name and the document with an underscore.
        Assert.Equal(new[] { "PDF_kassa-A", "Label_kassa-B" }, failed.Select(j => j.Id));
        // The job id is the part of Name after the comma, leading space included.
        Assert.Equal(" 3", failed[0].JobId);
        // Only the printing job is left, so both failed jobs were deleted, and a second call finds
        // none.
        Assert.Equal(1, _wmiService.GetOverview().TotalAmountOfJobs);
        Assert.Empty(_wmiService.GetErrorPrintJobs());
    }

    [Fact]
    public void FindsAJobByADocumentNameHoldingAQuoteAndABackslash()
    {
        var job = _wmiService.getPrintJobByDocumentName("PDF", "O'Neil\\bill");

        Assert.Equal("PDF, 5", job.Properties["Name"].Value);
        // A document name must match in full; a prefix of it finds nothing.
        Assert.Null(_wmiService.getPrintJobByDocumentName("PDF", "O'Neil"));
    }

    [Fact]
    public void CancelsOnlyTheJobOfThatPrinterAndId()
    {
        // Job 5 belongs to PDF, so Label finds nothing, while the lowercase pdf still matches.
        Assert.False(_wmiService.CancelPrintJob("Label", 5));
        Assert.True(_wmiService.CancelPrintJob("pdf", 5));

        // The cancelled job is gone from the spooler file itself, not only from the service's
        // results.
        Assert.DoesNotContain("O'Neil", File.ReadAllText(_spooler));
        Assert.Null(_wmiService.getPrintJobByJobId("PDF", 5));
    }

    [Fact]
    public void ListsPrintersAndJobsOfTheSpooler()
    {
        Assert.Equal(new[] { "PDF", "Label" }, _wmiService.GetPrintersCollection().Cast<string>());
        Assert.Equal(new[] { "Label" }, _wmiService.GetErrorPrinter().Cast<string>());
        Assert.Equal("kassa-A", _wmiService.getPrintJobByJobId("pdf", 3).Properties["Document"].Value);
        Assert.Equal(new[] { " 3", " 5" }, _wmiService.GetPrintJobsByPrinter("PDF").Cast<string>());

        // The id takes the printer name as it was passed, uppercase here, and cancelling leaves
        // two of the three jobs.
        var failed = Assert.Single(_wmiService.GetErrorPrintJobsByPrinterAndCancelJobs("LABEL"));
        Assert.Equal("LABEL_kassa-B", failed.Id);
        Assert.Equal(2, _wmiService.GetOverview().TotalAmountOfJobs);
    }

    [Fact]
    public void PrintersAndJobsWithoutStatusAreListedAndFailedJobsAfterThemCleared()
    {
        // Overwrites this test's spooler with a printer and a job that have no Status property.
        PrinterServerApp.Spooler(new
        {
            Win32_Printer = new[] { new { Name = "PDF" } },
            Win32_PrintJob = new object[]
            {
                new { Name = "PDF, 6", Document = "kassa-C" },
                new { Name = "PDF, 7", Document = "kassa-D", Status = "Error", JobStatus = "Error" }
            }
        });

        Assert.Equal(new[] { "PDF" }, _wmiService.GetPrintersCollection().Cast<string>());
        // A job without a status is shown with a dash between two spaces.
        Assert.Equal(" - ", _wmiService.GetOverview().JobStates[0].Status);
        Assert.Equal(new[] { " 6", " 7" }, _wmiService.GetPrintJobsByPrinter("PDF").Cast<string>());
        // The failed job that comes after the job without a status is still found.
        Assert.Equal("PDF_kassa-D", Assert.Single(_wmiService.GetErrorPrintJobs()).Id);
    }

    [Fact]
    public async Task PrintsNothingFromDiscOutsideTheDocumentFolder()
    {
        var documents = Directory.CreateTempSubdirectory("documents").FullName;
        // The file lies in the parent of the document folder, so only a path that climbs out with
        // .. can reach it.
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(documents)!, "outside.pdf"), PrinterServerTests.Pdf("outside", 200, 300));
        var printerService = new PrinterService(Options.Create(new PrintSettings { Path = documents }), NullLogger<PrinterService>.Instance);

        // A snapshot of the printed files, so only output produced by this call counts.
        var before = Printed.Files();
        await printerService.PrintFromDiscAsync("PDF", "/../outside");
        // Waits three seconds for new printed files; the path starting with /../ must not lead the
        // service to the file outside the folder.
        Assert.Empty(await Printed.NewAsync(before, seconds: 3));
    }
}
