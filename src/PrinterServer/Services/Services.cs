/*
 * Receives print jobs and terminal events over websockets and turns them into printed output or
 * terminal calls. PrinterService runs every print job one at a time behind a single semaphore.
 * PrintAsync reads a 50-byte space-padded printer name followed by a PDF and prints it with
 * Spire.Pdf; if that fails, it redraws the payload as an image on label-sized paper.
 * PrintEscPosAsync reads a 50-byte host[:port] header followed by raw ESC/POS bytes and writes
 * them to a TCP socket, and PrintFromDiscAsync reprints a PDF that was saved earlier.
 * WebsocketService and WebsocketEscPosService each open their own client websocket, set the health
 * check flag, and pass every binary message to the matching PrinterService method;
 * WebsocketService also pushes a spooler overview. WebsocketHobexService parses text messages as
 * HobexEvent and runs the matching HobexService call on a background task. Every receive loop
 * throws "reconnect needed" when the server closes, so the caller must call ConnectAsync again.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Hobex.ECR.Terminal;
using Microsoft.Extensions.Options;
using PrinterServer.Configuration;
using PrinterServer.Health;
using PrinterServer.Models;
using Spire.Pdf;
using Spire.Pdf.Graphics;

namespace PrinterServer.Services;

/// <summary>
/// The websocket services receive this instance through their constructors, and its semaphore with
/// a count of one lets only one of the three print methods run at any moment.
/// </summary>
public class PrinterService
{
    private readonly PrintSettings _printerSettings;
    private readonly SemaphoreSlim _semaphore;
    private readonly ILogger<PrinterService> _logger;
    private readonly int _labellingPageWidth;
    private readonly int _labellingPageHeight;
    /// <summary>
    /// Converts millimetres to hundredths of an inch, the unit System.Drawing.Printing.PaperSize
    /// expects; 100 / 25.4 is about 3.937, so 62 mm gives 244.09, which the int casts below
    /// truncate to 244.
    /// </summary>
    private readonly float _fromMillimeterToHundredthsOfAnInch = 100 / 25.4F;
    
    public PrinterService(IOptions<PrintSettings> printerSettings, ILogger<PrinterService> logger)
    {
        _printerSettings = printerSettings.Value;
        _logger = logger;
        _semaphore = new SemaphoreSlim(1);

        // Computed once at construction; only the image fallback in PrintAsync uses these label
        // dimensions.
        _labellingPageHeight = (int)(_printerSettings.LabellingPageHeightInMM * _fromMillimeterToHundredthsOfAnInch);
        _labellingPageWidth = (int)(_printerSettings.LabellingPageWidthInMM * _fromMillimeterToHundredthsOfAnInch);
    }

    /// <summary>
    /// Returns the full path of documentName plus ".pdf" inside the configured folder, or null when
    /// normalisation puts it outside, as a name like "..\x" would. The trailing backslash on
    /// basePath means a sibling folder such as "docs2" does not pass a prefix check against "docs",
    /// and the comparison ignores case.
    /// </summary>
    private string? ResolveDocumentPath(string documentName)
    {
        var basePath = Path.GetFullPath(_printerSettings.Path + "\\");
        var filePath = Path.GetFullPath($"{_printerSettings.Path}\\{documentName}.pdf");
        return filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? filePath : null;
    }
    
    /// <summary>
    /// Reprints a PDF that PrintAsync stored while SaveToDisc was on; documentName is given without
    /// the ".pdf" extension, for example "kassa-" plus the PDF subject.
    /// </summary>
    public async Task PrintFromDiscAsync(string printerName, string documentName)
    {
        await _semaphore.WaitAsync();
        
        try
        {
            var filePath = ResolveDocumentPath(documentName);
            if (filePath == null)
            {
                _logger.LogWarning("document " + documentName + " is not inside the document folder");
                // The release after the catch block is skipped by this early return, so the
                // semaphore has to be released here.
                _semaphore.Release();
                return;
            }

            using PdfDocument pdf = new PdfDocument();
            pdf.LoadFromFile(filePath);
            pdf.PrintSettings.PrinterName = printerName;
            pdf.PrintSettings.DocumentName = documentName;
            // StandardPrintController prints without showing a progress dialog.
            pdf.PrintSettings.PrintController = new System.Drawing.Printing.StandardPrintController();

            _logger.LogDebug("now print again " + documentName + " at printer " +
                             printerName);
            
            pdf.Print();
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            // Errors are logged and swallowed, so control always reaches the release below.
            _logger.LogError(e, "Error while printing " + documentName + " from disc at printer " + printerName);
        }

        _semaphore.Release();
    }
    
    /// <summary>
    /// Expects bytes 0 to 49 to hold a space-padded UTF-8 "host" or "host:port", with the ESC/POS
    /// payload after them. A buffer shorter than 50 bytes is only checked for the "HealthCheck"
    /// probe; any other short buffer leaves the definition null and is dropped.
    /// </summary>
    public async Task PrintEscPosAsync(byte[] buffer)
    {
        await _semaphore.WaitAsync();
        string? printerDefinitionIP_Port = null;
        var ms = new MemoryStream();

        if (buffer.Length < 50)
        {
            var messageString = Encoding.UTF8.GetString(buffer);
            if (messageString is "HealthCheck")
            {
                _semaphore.Release();
                return;
            }
        }
        else
        {
            byte[] defBytes = new byte[50];
            for (int i = 0; i < defBytes.Length; i++)
            {
                defBytes[i] = 32;    
            }
                
            // Copies the 50-byte header; Trim below removes the padding spaces.
            for (int i = 0; i < defBytes.Length; i++)
            {
                defBytes[i] = buffer[i];
            }
        
            printerDefinitionIP_Port = Encoding.UTF8.GetString(defBytes);
            printerDefinitionIP_Port = printerDefinitionIP_Port?.Trim();
            
            // Every byte after the header becomes the payload; a buffer of exactly 50 bytes sends
            // an empty payload.
            for (var i = defBytes.Length; i < buffer.Length; i++)
            {
                ms.WriteByte(buffer[i]);   
            }
        }

        if (printerDefinitionIP_Port == null)
        {
            Console.WriteLine("No printer-definition !!");
            _semaphore.Release();
            return;
        }
        
        var ipAndPort = printerDefinitionIP_Port.Split(":");
        var port = ipAndPort.Length > 1 ? ipAndPort[1] : null;
        int parsedPort = 9100;
        if (port != null)
        {
            if (!int.TryParse(port, out parsedPort))
            {
                parsedPort = 9100;
            }
        }

        Console.WriteLine($"{ipAndPort[0]}:{parsedPort}");
        
        // now send message to printer
        try
        {
            _logger.LogInformation("esc/pos printing to " + printerDefinitionIP_Port);
            using (Socket clientSocket = new Socket(SocketType.Stream, ProtocolType.IP))
            {
                // FromAsync wraps the Begin/End connect pair so the connect can be awaited; the
                // host string may be a name or an address.
                await Task.Factory.FromAsync(clientSocket.BeginConnect,
                    clientSocket.EndConnect, ipAndPort[0], parsedPort, null);
            
                clientSocket.Send(ms.ToArray());
                // After the payload, sends ESC @, the ESC/POS initialise command that resets the
                // printer's mode settings.
                clientSocket.Send(new byte[] { 27, 0x40 });
            }
            
            // Both the success path and the catch path release the semaphore, so a failed connect
            // does not block later jobs.
            _semaphore.Release();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while printing to " + printerDefinitionIP_Port + " with error " + ex.Message);
            Console.WriteLine(ex.Message);
            _semaphore.Release();
        }
    }
    
    /// <summary>
    /// Uses the same 50-byte header layout as PrintEscPosAsync, but here the header is a printer
    /// name and the remainder is a PDF. The job name starts as "kassa-" plus a new GUID.
    /// </summary>
    public async Task PrintAsync(byte[] buffer)
    {
        await _semaphore.WaitAsync();
        string? printerName = null;
        var ms = new MemoryStream();
        
        if (buffer.Length < 50)
        {
            var messageString = Encoding.UTF8.GetString(buffer);
            if (messageString is "HealthCheck")
            {
                _semaphore.Release();
                return;
            }
        }
        else
        {
            byte[] defBytes = new byte[50];
            for (int i = 0; i < defBytes.Length; i++)
            {
                defBytes[i] = 32;    
            }
                
            for (int i = 0; i < defBytes.Length; i++)
            {
                defBytes[i] = buffer[i];
            }
        
            printerName = Encoding.UTF8.GetString(defBytes);
            printerName = printerName?.Trim();
            
            for (var i = defBytes.Length; i < buffer.Length; i++)
            {
                ms.WriteByte(buffer[i]);   
            }
        }

        if (printerName == null)
        {
            Console.WriteLine("No printer-name !!");
            _semaphore.Release();
            return;
        }
        
        var guid = Guid.NewGuid();
        var documentName = "kassa-" + guid.ToString();

        try
        {
            using PdfDocument pdf = new PdfDocument();
            pdf.LoadFromStream(ms);
            
            // Only the first page's size is used; 10 points are added to each side before
            // converting from points to pixels, and those numbers become the PaperSize width and
            // height.
            System.Drawing.SizeF pdfSize = pdf.Pages[0].Size;
            PdfUnitConvertor unitConvertor = new PdfUnitConvertor();
            var offset = 10.0F;
            var paperSize = new System.Drawing.Printing.PaperSize("Custom", 
                (int)unitConvertor.ConvertUnits(pdfSize.Width + offset, PdfGraphicsUnit.Point, PdfGraphicsUnit.Pixel), 
                (int)unitConvertor.ConvertUnits(pdfSize.Height + offset, PdfGraphicsUnit.Point, PdfGraphicsUnit.Pixel));
            // RawKind Custom marks the size as user-defined rather than one of the standard paper
            // kinds.
            paperSize.RawKind = (int)System.Drawing.Printing.PaperKind.Custom;

            pdf.PrintSettings.PaperSize = paperSize;
            // Scaling mode and percentage come from settings, so the page layout can be changed
            // without touching the code.
            pdf.PrintSettings.SelectSinglePageLayout(_printerSettings.ScalingMode, true, _printerSettings.ScalingInPercentage);
            
            // A PDF subject replaces the GUID, so the job gets a name a caller can know in advance
            // and later pass to PrintFromDiscAsync to find the saved copy.
            if (pdf.DocumentInformation.Subject != null)
            {
                documentName = "kassa-" + pdf.DocumentInformation.Subject;    
            }
            
            pdf.PrintSettings.PrinterName = printerName;
            pdf.PrintSettings.DocumentName = documentName;
            pdf.PrintSettings.PrintController = new System.Drawing.Printing.StandardPrintController();

            // The file is saved before printing, so it exists even if the print fails. The name
            // can include the subject of the incoming PDF, so the folder check still applies
            // before writing.
            if (_printerSettings.SaveToDisc)
            {
                var filePath = ResolveDocumentPath(documentName);
                if (filePath != null)
                {
                    pdf.SaveToFile(filePath, FileFormat.PDF);
                }
                else
                {
                    _logger.LogWarning("document " + documentName + " is not inside the document folder and is not saved");
                }
            }

            _logger.LogDebug("now print on " + printerName + " document " + documentName);
            
            pdf.Print();

            // Released inside try because a failure jumps to the catch block, which releases
            // separately after its fallback.
            _semaphore.Release();
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);

            // The fallback runs for any failure above, whether loading or printing. It treats the
            // payload as an image and stretches it over the page on label paper sized from the
            // settings.
            try
            {
                using System.Drawing.Printing.PrintDocument pd = new System.Drawing.Printing.PrintDocument();
                pd.PrinterSettings.PrinterName = printerName;
                pd.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("custom", _labellingPageWidth, _labellingPageHeight);
                pd.PrinterSettings.DefaultPageSettings.PaperSize = pd.DefaultPageSettings.PaperSize;
                pd.PrintPage += (sender, args) =>
                {
                    // The image is read from the same payload stream when the page is rendered
                    // during pd.Print.
                    using var newImage = System.Drawing.Image.FromStream(ms);
                    args.Graphics.DrawImage(newImage, args.PageBounds);
                };
                pd.Print();
            }
            catch (Exception e2)
            {
                // Fallback errors are only written to the console, and the semaphore is still
                // released below.
                Console.WriteLine(e2.Message);    
            }

            _semaphore.Release();
        }
    }
}

/// <summary>
/// Carries raw ESC/POS jobs from its own websocket endpoint to PrintEscPosAsync.
/// </summary>
public class WebsocketEscPosService
{
    private ClientWebSocket? _clientWebSocket;
    private readonly WebsocketSettings _settings;
    private readonly ILogger<WebsocketEscPosService> _logger;
    private readonly PrinterHealthCheck _printerHealthCheck;
    private readonly PrinterService _printerService;

    public WebsocketEscPosService(IOptions<WebsocketSettings> options, ILogger<WebsocketEscPosService> logger,
        PrinterHealthCheck printerHealthCheck,
        PrinterService printerService)
    {
        _settings = options.Value;
        _logger = logger;
        _printerHealthCheck = printerHealthCheck;
        _printerService = printerService;
    }

    /// <summary>
    /// Closes and disposes any earlier socket before creating a new one, so this method doubles as
    /// the reconnect. The URL uses the unencrypted ws scheme with the configured BaseDomain. After
    /// connecting it stays in ReceivingAsync, which ends only by throwing.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (_clientWebSocket != null && _clientWebSocket.State == WebSocketState.Open)
        {
            await _clientWebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "normal", CancellationToken.None);
        }
        
        _clientWebSocket?.Dispose();
        _clientWebSocket = new ClientWebSocket();
        var url = "ws://" + _settings.BaseDomain + "/registrierkassa/ws/printer-escpos";
        Console.WriteLine("try to connect to websocket-url " + url);

        await _clientWebSocket.ConnectAsync(new Uri(url), CancellationToken.None);
        Console.WriteLine("connected...");
        _printerHealthCheck.ConnectionEstablished = true;

        await ReceivingAsync();
    }

    public async Task ReceivingAsync()
    {
        if (_clientWebSocket == null)
        {
            return;
        }
        
        WebSocketReceiveResult result = null;
        while (true)
        {
            // A fresh stream for each message collects 2048-byte chunks until EndOfMessage; a
            // 5000-byte message arrives as 2048, 2048 and 904.
            using var ms = new MemoryStream();
            
            do
            {
                var buffer = new byte[2048];
                result = await _clientWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            ms.Seek(0, SeekOrigin.Begin);

            var data = ms.ToArray();

            if (result.MessageType == WebSocketMessageType.Text)
            {
                _logger.LogDebug("text received by WS >> " + Encoding.UTF8.GetString(data));
            }
            else if (result.MessageType == WebSocketMessageType.Binary)
            {
                _logger.LogDebug(Encoding.UTF8.GetString(data));
                // Awaited, so the next message is not read until this print finishes.
                await _printerService.PrintEscPosAsync(data);
            }
            else if (result.MessageType == WebSocketMessageType.Close)
            {
                // Answers the server's close handshake, then throws so that whoever called
                // ConnectAsync can start over.
                await _clientWebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

                _logger.LogError("Websocket normally closed");
                throw new Exception("reconnect needed");
            }
        }
    }
}

/// <summary>
/// HobexWebsocketClientService owns the connection; this class only reads terminal events from it
/// and hands them to HobexService.
/// </summary>
public class WebsocketHobexService
{
    private readonly ILogger<WebsocketHobexService> _logger;
    private readonly HobexWebsocketClientService _websocketClient;
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public WebsocketHobexService(IServiceScopeFactory serviceScopeFactory, HobexWebsocketClientService websocketClient, ILogger<WebsocketHobexService> logger)
    {
        _logger = logger;
        _websocketClient = websocketClient;
        _serviceScopeFactory = serviceScopeFactory;
    }

    /// <summary>
    /// Receiving starts only after the client has connected, because ReceivingAsync returns at once
    /// while ClientWebSocket is null.
    /// </summary>
    public async Task ConnectAsync()
    {
        await _websocketClient.ConnectAsync();
        await ReceivingAsync();
    }

    public async Task ReceivingAsync()
    {
        if (_websocketClient.ClientWebSocket == null)
        {
            return;
        }
        
        WebSocketReceiveResult result = null;
        while (true)
        {
            using var ms = new MemoryStream();
            
            do
            {
                var buffer = new byte[2048];
                result = await _websocketClient.ClientWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            ms.Seek(0, SeekOrigin.Begin);

            var data = ms.ToArray();

            if (result.MessageType == WebSocketMessageType.Text)
            {
                var content = Encoding.UTF8.GetString(data);
                _logger.LogDebug("text received by WS >> " + content);

                try
                {
                    // camelCase naming maps the JSON property "event" to Event. Invalid JSON, or a
                    // literal null that makes parsedObject null, throws into the catch below, and
                    // unknown event names match no case and are ignored.
                    HobexEvent? parsedObject =
                        JsonSerializer.Deserialize<HobexEvent>(content, new JsonSerializerOptions
                        {
                            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                        });

                    switch (parsedObject.Event)
                    {
                        case "hobex_new_purchase":
                        {
                            // Each event gets its own DI scope, so scoped dependencies of
                            // HobexService live for just that one operation. The task is not
                            // awaited, so the loop keeps reading while the terminal call runs, and
                            // the scope is disposed inside the task once the call completes.
                            var scope = _serviceScopeFactory.CreateScope();
                            var hobexService = scope.ServiceProvider.GetRequiredService<HobexService>();
                            var _ = Task.Run(async () => { using (scope) { await hobexService.NewPurchaseAsync(parsedObject); } });
                            break;
                        }
                        case "hobex_cancel_purchase":
                        {
                            var scope = _serviceScopeFactory.CreateScope();
                            var hobexService = scope.ServiceProvider.GetRequiredService<HobexService>();
                            var _ = Task.Run(async () => { using (scope) { await hobexService.CancelPurchaseAsync(parsedObject); } });
                            break;
                        }
                        case "hobex_refund_purchase":
                        {
                            var scope = _serviceScopeFactory.CreateScope();
                            var hobexService = scope.ServiceProvider.GetRequiredService<HobexService>();
                            var _ = Task.Run(async () => { using (scope) { await hobexService.RefundPurchaseAsync(parsedObject); } });
                            break;
                        }
                        case "hobex_get_status":
                        {
                            var scope = _serviceScopeFactory.CreateScope();
                            var hobexService = scope.ServiceProvider.GetRequiredService<HobexService>();
                            var _ = Task.Run(async () =>
                            {
                                using (scope)
                                {
                                    await hobexService.StatusAsync(parsedObject);
                                }
                            });
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only parse and dispatch errors reach this handler; exceptions thrown inside
                    // the background tasks are not observed here.
                    Console.WriteLine(e.Message);
                }
            }
            else if (result.MessageType == WebSocketMessageType.Binary)
            {
                // Binary frames on this connection are only logged.
                _logger.LogDebug(Encoding.UTF8.GetString(data));
            }
            else if (result.MessageType == WebSocketMessageType.Close)
            {
                await _websocketClient.ClientWebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

                _logger.LogError("Websocket normally closed");
                throw new Exception("reconnect needed");
            }
        }
    }
}

/// <summary>
/// Carries PDF jobs from its websocket endpoint to PrintAsync and reports spooler status back over
/// the same socket.
/// </summary>
public class WebsocketService
{
    private ClientWebSocket? _clientWebSocket;
    private readonly WebsocketSettings _settings;
    private readonly ILogger<WebsocketService> _logger;
    private readonly PrinterHealthCheck _printerHealthCheck;
    private readonly PrinterService _printerService;
    private readonly WMIService _wmiService;

    public WebsocketService(IOptions<WebsocketSettings> options, ILogger<WebsocketService> logger,
        PrinterHealthCheck printerHealthCheck,
        PrinterService printerService,
        WMIService wmiService)
    {
        _settings = options.Value;
        _logger = logger;
        _printerHealthCheck = printerHealthCheck;
        _printerService = printerService;
        _wmiService = wmiService;
    }

    public async Task ConnectAsync()
    {
        if (_clientWebSocket != null && _clientWebSocket.State == WebSocketState.Open)
        {
            await _clientWebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "normal", CancellationToken.None);
        }
        
        _clientWebSocket?.Dispose();
        _clientWebSocket = new ClientWebSocket();
        var url = "ws://" + _settings.BaseDomain + "/registrierkassa/ws/printer";
        Console.WriteLine("try to connect to websocket-url " + url);

        await _clientWebSocket.ConnectAsync(new Uri(url), CancellationToken.None);
        Console.WriteLine("connected...");
        _printerHealthCheck.ConnectionEstablished = true;

        // While the socket is Open, serialises the WMIService overview as camelCase JSON and sends
        // it every 10 seconds. The send runs alongside ReceivingAsync, which ClientWebSocket
        // allows for one sender and one receiver at a time. The loop throws once the state is
        // Closed or Aborted.
        var overviewTask = Task.Run(async () =>
        {
            while (true)
            {
                if (_clientWebSocket.State == WebSocketState.Open)
                {
                    var spoolerOverview = _wmiService.GetOverview();

                    var jsonString = JsonSerializer.Serialize(spoolerOverview, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });
                    
                    await _clientWebSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(jsonString)),
                        WebSocketMessageType.Text, true,
                        CancellationToken.None);

                    await Task.Delay(10000);
                }
                else if (_clientWebSocket.State == WebSocketState.Closed || _clientWebSocket.State == WebSocketState.Aborted)
                {
                    throw new Exception("reconnect needed");
                }
            }
        });

        // WhenAll finishes only after both tasks end, so an exception from the receive loop
        // surfaces once the overview loop has also stopped on a Closed or Aborted socket.
        await Task.WhenAll(overviewTask, ReceivingAsync());
    }

    public async Task ReceivingAsync()
    {
        if (_clientWebSocket == null)
        {
            return;
        }
        
        WebSocketReceiveResult result = null;
        while (true)
        {
            using var ms = new MemoryStream();
            
            do
            {
                var buffer = new byte[2048];
                result = await _clientWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            ms.Seek(0, SeekOrigin.Begin);

            var data = ms.ToArray();

            if (result.MessageType == WebSocketMessageType.Text)
            {
                _logger.LogDebug("text received by WS >> " + Encoding.UTF8.GetString(data));
            }
            else if (result.MessageType == WebSocketMessageType.Binary)
            {
                // Logged at trace level because the payload is a whole PDF.
                _logger.LogTrace(Encoding.UTF8.GetString(data));
                // Awaited, so PDF jobs from this socket are printed strictly in the order they
                // arrive.
                await _printerService.PrintAsync(data);
            }
            else if (result.MessageType == WebSocketMessageType.Close)
            {
                await _clientWebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

                _logger.LogError("Websocket normally closed");
                throw new Exception("reconnect needed");
            }
        }
    }
}
