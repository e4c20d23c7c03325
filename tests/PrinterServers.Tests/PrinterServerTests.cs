/*
 * Runs the real printer server in memory against a loopback register server and checks it end to
 * end. PrinterServerApp overrides configuration with the register port, a temporary documents
 * folder and short spooler timings. RegisterServer accepts the app's printer, printer-escpos and
 * hobex sockets and lets tests send on them and read from them. A test picks a free port, usually
 * starts the register server first, then reads app.Services, which builds and starts the host and
 * so its background services. Spooler state comes from a WMI repository file whose path
 * PrinterServerApp.Spooler puts in the process-wide WMI_REPOSITORY variable.
 */
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using PdfSharp.Pdf;
using Xunit;

namespace PrinterServers.Tests;

/// <summary>
/// The real Program, pointed at a register server on loopback, saving PDFs in a temporary folder.
/// </summary>
sealed class PrinterServerApp(int registerPort, bool spoolerActive = false) : WebApplicationFactory<Program>
{
    /// <summary>
    /// The folder is created when the factory is built, so tests can put documents there before the
    /// host starts; each factory gets its own folder.
    /// </summary>
    public readonly string Documents = Directory.CreateTempSubdirectory("documents").FullName;

    /// <summary>
    /// UseSetting overrides the app's configuration keys. The 1-second spooler interval and 2
    /// retries keep the retry test short, and the 62 × 29 mm label size is what the picture test
    /// measures.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("WebsocketSettings:BaseDomain", "127.0.0.1:" + registerPort);
        builder.UseSetting("PrintSettings:Path", Documents);
        builder.UseSetting("SpoolerSettings:Active", spoolerActive.ToString());
        builder.UseSetting("SpoolerSettings:IntervallInSeconds", "1");
        builder.UseSetting("SpoolerSettings:AmountOfRetry", "2");
        builder.UseSetting("PrintSettings:LabellingPageWidthInMM", "62");
        builder.UseSetting("PrintSettings:LabellingPageHeightInMM", "29");
    }

    /// <summary>Writes the WMI repository that the System.Management stand-in reads.</summary>
    public static string Spooler(object classes)
    {
        // The variable is process-wide and stays set after the test. xUnit runs the tests of one
        // class one after another, so the tests do not race on it.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, JsonSerializer.Serialize(classes));
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", file);
        return file;
    }
}

/// <summary>
/// A register server on loopback that takes the printer, printer-escpos and hobex sockets.
/// </summary>
sealed class RegisterServer : IAsyncDisposable
{
    readonly WebApplication _app;
    /// <summary>
    /// Each socket handler waits on this until disposal, because returning from the handler would
    /// close the web socket.
    /// </summary>
    readonly TaskCompletionSource _stop = new();
    /// <summary>
    /// There is one pending socket per endpoint name; a path with any other name throws
    /// KeyNotFoundException and that request fails.
    /// </summary>
    readonly Dictionary<string, TaskCompletionSource<WebSocket>> _sockets = new()
    {
        ["printer"] = new(), ["printer-escpos"] = new(), ["hobex"] = new()
    };

    public RegisterServer(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Map("/registrierkassa/ws/{name}", async (HttpContext context, string name) =>
        {
            // TrySetResult keeps the first socket for a name; a later connection is accepted but
            // never handed out.
            _sockets[name].TrySetResult(await context.WebSockets.AcceptWebSocketAsync());
            await _stop.Task;
        });
        // Blocks the constructor until the server listens, so the app can connect right after.
        _app.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Port 0 asks the OS for a free port; the listener is then stopped so that the register server
    /// or the app can bind that port next.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Throws TimeoutException if the app has not connected that socket within 30 seconds.
    /// </summary>
    public Task<WebSocket> Socket(string name) => _sockets[name].Task.WaitAsync(TimeSpan.FromSeconds(30));

    public async Task SendAsync(string name, byte[] data, WebSocketMessageType type = WebSocketMessageType.Binary)
    {
        await (await Socket(name)).SendAsync(data, type, true, CancellationToken.None);
    }

    public async Task<JsonElement> ReceiveJsonAsync(string name)
    {
        var socket = await Socket(name);
        var message = new MemoryStream();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        WebSocketReceiveResult result;
        // Frames are appended until EndOfMessage, so a message over 4096 bytes takes several
        // receives; a 10000-byte message takes three.
        do
        {
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray()).RootElement;
    }

    /// <summary>A binary message as PrinterService reads it: a 50-byte header padded with spaces, then the body.</summary>
    public static byte[] Message(string header, byte[] body) => Encoding.UTF8.GetBytes(header.PadRight(50)).Concat(body).ToArray();

    public async ValueTask DisposeAsync()
    {
        // Ending the wait lets every socket handler return before the app shuts down.
        _stop.TrySetResult();
        await _app.DisposeAsync();
    }
}

public class PrinterServerTests
{
    /// <summary>
    /// Width and height are in points. The print test expects the saved file to be named from the
    /// subject, with T1 giving kassa-T1.
    /// </summary>
    internal static byte[] Pdf(string subject, double width, double height)
    {
        var document = new PdfDocument();
        document.Info.Subject = subject;
        var page = document.AddPage();
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(width);
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(height);
        var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    [Fact]
    public async Task AnswersOnlineAndServesTheStatusPage()
    {
        // No register server listens on this port, so the pages must work without one.
        await using var app = new PrinterServerApp(RegisterServer.FreePort());
        var client = app.CreateClient();

        Assert.Equal("online", await client.GetStringAsync("/Printer"));
        var page = await client.GetStringAsync("/");
        Assert.Contains("/Home/Details", page);
        Assert.Contains(DateTime.Now.ToShortDateString(), await client.GetStringAsync("/Home/Details"));
    }

    [Fact]
    public async Task HealthTurnsHealthyOnceTheRegisterServerTakesTheSockets()
    {
        var port = RegisterServer.FreePort();
        await using var app = new PrinterServerApp(port);
        var client = app.CreateClient();
        async Task<string> HealthAsync() => await (await client.GetAsync("/health")).Content.ReadAsStringAsync();
        // With no register server, the sockets are not taken. The plain-text answer of /health is
        // the worst status of the printer and hobex checks.
        Assert.Equal("Unhealthy", await HealthAsync());

        await using var server = new RegisterServer(port);
        await Task.WhenAll(server.Socket("printer"), server.Socket("printer-escpos"), server.Socket("hobex"));
        // Polls up to 50 times, 100 ms apart (about 5 seconds), for the checks to notice the
        // connections.
        for (var tick = 0; tick < 50 && await HealthAsync() != "Healthy"; tick++)
        {
            await Task.Delay(100);
        }
        Assert.Equal("Healthy", await HealthAsync());
    }

    [Fact]
    public async Task PrintsPdfsSavesThemAndPrintsPicturesOnALabel()
    {
        var port = RegisterServer.FreePort();
        await using var server = new RegisterServer(port);
        await using var app = new PrinterServerApp(port);
        // Reading Services builds and starts the host, so its background services connect to the
        // register server.
        _ = app.Services;

        var before = Printed.Files();
        await server.SendAsync("printer", RegisterServer.Message("PDF", Pdf("T1", 200, 300)));
        var printed = Assert.Single(await Printed.NewAsync(before));
        Assert.StartsWith("kassa-T1", Path.GetFileName(printed));
        var paper = Printed.PageSize(printed);
        // The tolerance is 1.0, so each side may differ by up to one point.
        Assert.Equal(201.6, paper.Width, 1.0);
        Assert.Equal(297.4, paper.Height, 1.0);
        Assert.True(File.Exists(app.Documents + "\\kassa-T1.pdf"));

        before = Printed.Files();
        await server.SendAsync("printer", Encoding.UTF8.GetBytes("HealthCheck"));
        // A HealthCheck message on the printer socket must produce no new printout within 3
        // seconds.
        Assert.Empty(await Printed.NewAsync(before, seconds: 3));

        await server.SendAsync("printer", RegisterServer.Message("PDF", Printed.Picture(ImageFormat.Png)));
        var label = Printed.PageSize(Assert.Single(await Printed.NewAsync(before)));
        // The label is 62 mm by 29 mm: 62 × 72 / 25.4 ≈ 175.7 points wide and 29 × 72 / 25.4 ≈
        // 82.2 points high.
        Assert.Equal(62 * 72 / 25.4, label.Width, 1.0);
        Assert.Equal(29 * 72 / 25.4, label.Height, 1.0);
    }

    [Fact]
    public async Task SendsTheSpoolerOverviewAsCamelCaseJson()
    {
        // The repository is written before the app starts, so the first overview on the printer
        // socket already reflects these three printers and four jobs.
        PrinterServerApp.Spooler(new
        {
            Win32_Printer = new[]
            {
                new { Name = "PDF", Status = "OK" }, new { Name = "Label", Status = "Error" }, new { Name = "Old", Status = "Degraded" }
            },
            Win32_PrintJob = new[]
            {
                new { Name = "PDF, 1", Document = "a", Status = "Error", JobStatus = "Error | Printing" },
                new { Name = "PDF, 2", Document = "b", Status = "Error", JobStatus = "Fehler" },
                new { Name = "PDF, 3", Document = "c", Status = "Error", JobStatus = "Paused" },
                new { Name = "PDF, 4", Document = "d", Status = "OK", JobStatus = "Error" }
            }
        });
        var port = RegisterServer.FreePort();
        await using var server = new RegisterServer(port);
        await using var app = new PrinterServerApp(port);
        _ = app.Services;

        var overview = await server.ReceiveJsonAsync("printer");
        Assert.Equal(3, overview.GetProperty("totalAmountOfPrinter").GetInt32());
        Assert.Equal(1, overview.GetProperty("amountOfActivePrinter").GetInt32());
        Assert.Equal(1, overview.GetProperty("amountOfErrorPrinter").GetInt32());
        Assert.Equal(4, overview.GetProperty("totalAmountOfJobs").GetInt32());
        Assert.Equal(2, overview.GetProperty("amountOfErrorJobs").GetInt32());
        var job = overview.GetProperty("jobStates")[0];
        Assert.Equal("Error - Error | Printing", job.GetProperty("status").GetString());
        Assert.Equal("a", job.GetProperty("documentName").GetString());
    }

    [Fact]
    public async Task SendsEscPosBytesToTheNamedHostFollowedByEscAt()
    {
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var port = RegisterServer.FreePort();
        await using var server = new RegisterServer(port);
        await using var app = new PrinterServerApp(port);
        _ = app.Services;

        var bytes = Encoding.ASCII.GetBytes("\u001b@receipt\n");
        // The header names the printer as host:port, which here is the test's own listener.
        await server.SendAsync("printer-escpos", RegisterServer.Message("127.0.0.1:" + ((IPEndPoint)printer.LocalEndpoint).Port, bytes));
        using var connection = await printer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var received = new MemoryStream();
        // CopyToAsync returns only when the app closes the connection, so the check sees
        // everything the app sent.
        await connection.GetStream().CopyToAsync(received);
        // The bytes 27 and 0x40 are ESC @, which the app is expected to append after the given
        // bytes.
        Assert.Equal(bytes.Concat(new byte[] { 27, 0x40 }), received.ToArray());
        printer.Stop();
    }

    [Fact]
    public async Task FailedJobsAreDeletedAndPrintedAgainAtMostAmountOfRetryTimes()
    {
        var failed = new { Win32_PrintJob = new[] { new { Name = "PDF, 7", Document = "kassa-R1", Status = "Error", JobStatus = "Error" } } };
        var spooler = PrinterServerApp.Spooler(failed);
        var port = RegisterServer.FreePort();
        await using var app = new PrinterServerApp(port, spoolerActive: true);
        // The document is stored under the job's document name, as kassa-R1.pdf, before the host
        // starts.
        File.WriteAllBytes(app.Documents + "\\kassa-R1.pdf", Pdf("R1", 200, 300));
        var before = Printed.Files();
        _ = app.Services;

        // The spooler once the job is deleted: waiting for all of it, not just for the job to be gone,
        // keeps the next failure from being written while the stand-in is still writing.
        const string deleted = "{\"Win32_PrintJob\":[]}";
        // There are three rounds: the first uses the initial failed job and later ones write it
        // again. Each round waits up to 100 × 100 ms (10 seconds) for the file to read exactly as
        // deleted.
        for (var failure = 0; failure < 3; failure++)
        {
            if (failure > 0)
            {
                File.WriteAllText(spooler, JsonSerializer.Serialize(failed));
            }
            for (var tick = 0; tick < 100 && File.ReadAllText(spooler) != deleted; tick++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(deleted, File.ReadAllText(spooler));
        }
        var reprints = (await Printed.NewAsync(before, count: 3, seconds: 10)).Where(f => Path.GetFileName(f).StartsWith("kassa-R1"));
        // Three failures with AmountOfRetry 2 means only two of them lead to a reprint.
        Assert.Equal(2, reprints.Count());
    }

    [Fact]
    public async Task CardPaymentEventsAreAnsweredOnTheHobexSocket()
    {
        var port = RegisterServer.FreePort();
        await using var server = new RegisterServer(port);
        await using var app = new PrinterServerApp(port);
        _ = app.Services;

        async Task<JsonElement> AskAsync(string json)
        {
            await server.SendAsync("hobex", Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text);
            return await server.ReceiveJsonAsync("hobex");
        }
        // These fields are shared by every request; the host and port select the ZVTClient journal
        // that the answers come from.
        const string terminal = "\"userName\":\"anna\",\"receiptId\":42,\"receiptUniqueNumber\":\"R-42\",\"terminalId\":7,\"host\":\"127.0.0.1\",\"port\":20007";

        var purchase = await AskAsync("{\"event\":\"hobex_new_purchase\",\"amount\":12.5," + terminal + "}");
        Assert.Equal("hobex_new_purchase_success", purchase.GetProperty("type").GetString());
        Assert.Equal(12.5, purchase.GetProperty("amount").GetDouble());
        Assert.Equal("R-42", purchase.GetProperty("receiptUniqueNumber").GetString());
        Assert.Equal(7, purchase.GetProperty("hobexTerminalId").GetInt64());
        Assert.Contains("12.50", purchase.GetProperty("merchantReceipt").GetString());
        Assert.Contains("12.50", purchase.GetProperty("customerReceipt").GetString());

        // A message without an event must get no answer, or the next read would return that answer
        // instead of the reversal's.
        await server.SendAsync("hobex", Encoding.UTF8.GetBytes("{\"amount\":1}"), WebSocketMessageType.Text);
        // No journal entry has receipt number unknown, so the reversal is declined.
        var reversal = await AskAsync("{\"event\":\"hobex_cancel_purchase\",\"hobexReceiptNo\":\"unknown\"," + terminal + "}");
        Assert.Equal("hobex_cancel_purchase_error", reversal.GetProperty("type").GetString());
        Assert.Contains("unknown", reversal.GetProperty("message").GetString());

        // An amount of 0 is declined, which gives the _error type.
        var refund = await AskAsync("{\"event\":\"hobex_refund_purchase\",\"amount\":0," + terminal + "}");
        Assert.Equal("hobex_refund_purchase_error", refund.GetProperty("type").GetString());
        var status = await AskAsync("{\"event\":\"hobex_get_status\"," + terminal + "}");
        Assert.Equal("hobex_get_status_success", status.GetProperty("type").GetString());
    }
}
