using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace PrinterServers.Tests;

/// <summary>
/// FtpServ2Print.exe started under Mono as the README starts it (X display from xvfb-run, a system
/// tray from trayer), with its registry settings in a temporary HOME: a free port, and the home as the save folder.
/// </summary>
public sealed class FtpServ2PrintApp : IDisposable
{
    public readonly string Home = Directory.CreateTempSubdirectory("ftpserv2print").FullName;
    public readonly int Port = RegisterServer.FreePort();
    public readonly Process Process;
    readonly Process _tray;

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern IntPtr XGetSelectionOwner(IntPtr display, IntPtr selection);

    /// <summary>
    /// One connection to the X display for the whole run: whenever its last client goes, the X server
    /// resets and for a moment refuses the next one, such as a new trayer.
    /// </summary>
    static readonly IntPtr Display = OpenDisplay();

    static IntPtr OpenDisplay()
    {
        var display = IntPtr.Zero;
        SettingsWindowTests.WaitFor(() => (display = XOpenDisplay(null)) != IntPtr.Zero);
        return display;
    }

    /// <summary>Whether a system tray runs on the X display: one tray at a time owns its selection; a second one shows an empty panel.</summary>
    static bool TrayRuns() =>
        Display != IntPtr.Zero && XGetSelectionOwner(Display, XInternAtom(Display, "_NET_SYSTEM_TRAY_S0", false)) != IntPtr.Zero;

    public FtpServ2PrintApp() : this("en_US.UTF-8") { }

    internal FtpServ2PrintApp(string language)
    {
        // Mono docks the icon only in a tray that is up when the program starts, and a second trayer
        // does not take the tray from a first, so the tray of an earlier start must be gone and the new one up.
        if (!SettingsWindowTests.WaitFor(() => !TrayRuns()))
        {
            throw new TimeoutException("the system tray of an earlier start is still there");
        }
        _tray = Process.Start("trayer", "--edge top --align left --widthtype pixel --width 200 --heighttype pixel --height 24");
        if (!SettingsWindowTests.WaitFor(TrayRuns))
        {
            Dispose();
            throw new TimeoutException("trayer does not take the system tray");
        }
        var key = Path.Combine(Home, ".mono/registry/CurrentUser/software/plus/printer_server_for_plus_copyboard");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"),
            $"<values><value name=\"port\" type=\"string\">{Port}</value><value name=\"savepath\" type=\"string\">{Home}</value></values>");

        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        var exe = Path.Combine(Printed.RepositoryRoot, "src/FtpServ2Print/bin", configuration!, "net48/FtpServ2Print.exe");
        var start = new ProcessStartInfo("mono", exe) { WorkingDirectory = Home };
        start.Environment["HOME"] = Home;
        start.Environment["LANG"] = start.Environment["LC_ALL"] = language;
        Process = Process.Start(start)!;
        // Mono makes the window's controls only after it shows the window. A client that comes before
        // the log box (an X window named by its text, "#debug ...") is made has the program write that
        // log from a pool thread while the box is being made, which can end the program.
        SettingsWindowTests.WaitFor(() => SettingsWindowTests.Xdotool("search", "--onlyvisible", "--name", "^#debug") != "", 30);
        for (var tick = 0; tick < 300; tick++)
        {
            try
            {
                new TcpClient("127.0.0.1", Port).Dispose();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        Dispose();
        throw new TimeoutException("FtpServ2Print does not listen on " + Port);
    }

    public void Dispose()
    {
        foreach (var process in new[] { Process, _tray })
        {
            if (process != null && !process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
        }
    }
}

/// <summary>
/// An FTP client on the control connection; Store sends a file in active mode (PORT).
/// </summary>
sealed class FtpClient : IDisposable
{
    readonly TcpClient _client;
    readonly StreamReader _reader;
    public readonly string? Greeting;

    public FtpClient(int port, int timeoutSeconds = 20)
    {
        _client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = timeoutSeconds * 1000 };
        _reader = new StreamReader(_client.GetStream(), Encoding.ASCII);
        Greeting = Read();
    }

    /// <summary>The next reply line; null once the server has closed the connection.</summary>
    public string? Read()
    {
        try
        {
            return _reader.ReadLine();
        }
        catch (IOException)
        {
            return null;
        }
    }

    public string? Send(string command)
    {
        _client.GetStream().Write(Encoding.ASCII.GetBytes(command + "\r\n"));
        return Read();
    }

    public string? Store(string name, byte[] content)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.StartsWith("200", Send($"PORT 127,0,0,1,{port >> 8},{port & 255}"));
            Assert.StartsWith("200", Send("TYPE I"));
            var reply = Send("STOR " + name);
            if (reply?.StartsWith("150") != true)
            {
                return reply;
            }
            using (var data = listener.AcceptTcpClient())
            {
                data.GetStream().Write(content);
            }
            return Read();
        }
        finally
        {
            listener.Stop();
        }
    }

    public static FtpClient LoggedIn(int port)
    {
        var ftp = new FtpClient(port);
        Assert.StartsWith("331", ftp.Send("USER admin"));
        Assert.StartsWith("230", ftp.Send("PASS pass"));
        return ftp;
    }

    public void Dispose() => _client.Dispose();
}

public class FtpServ2PrintTests(FtpServ2PrintApp app) : IClassFixture<FtpServ2PrintApp>
{
    static readonly byte[] Jpeg = Printed.Picture(ImageFormat.Jpeg);

    [Fact]
    public void GreetsOnTheSavedPort()
    {
        using var ftp = new FtpClient(app.Port);
        Assert.StartsWith("220", ftp.Greeting);
    }

    [Fact]
    public async Task UploadedJpegIsPrintedInTheOrientationOfItsName()
    {
        using var ftp = FtpClient.LoggedIn(app.Port);

        var before = Printed.Files();
        Assert.StartsWith("226", ftp.Store("a_b_A4_2_C01.jpg", Jpeg));
        var printed = Assert.Single(await Printed.NewAsync(before));
        var portrait = Printed.PageSize(printed);
        Assert.True(portrait.Width < portrait.Height);
        var centre = Printed.Centre(printed);
        Assert.True(centre.R > 200 && centre.G < 60 && centre.B < 60, "the red picture fills the page: " + centre);

        before = Printed.Files();
        Assert.StartsWith("226", ftp.Store("photo.jpg", Jpeg));
        var landscape = Printed.PageSize(Assert.Single(await Printed.NewAsync(before)));
        Assert.True(landscape.Width > landscape.Height);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(app.Home)!, Path.GetFileName(app.Home) + "*.jpg"));
    }

    [Fact]
    public async Task RefusesCommandsOutOfTurnAndFilesItCannotPrint()
    {
        using var ftp = new FtpClient(app.Port);
        Assert.StartsWith("530", ftp.Send("TYPE I"));
        Assert.StartsWith("503", ftp.Send("PASS pass"));
        Assert.StartsWith("530", ftp.Send("USER nobody"));
        Assert.StartsWith("331", ftp.Send("USER admin"));
        Assert.StartsWith("530", ftp.Send("PASS wrong"));
        Assert.StartsWith("230", ftp.Send("PASS pass"));
        Assert.StartsWith("500", ftp.Send("LIST"));
        Assert.StartsWith("550", ftp.Send("PORT 127,0,0,1,4"));
        Assert.StartsWith("550", ftp.Send("CWD missing"));
        Assert.StartsWith("500", ftp.Send("TYPE"));
        Assert.StartsWith("550", ftp.Send("PORT"));
        Assert.StartsWith("550", ftp.Send("PORT 127,0,0,1,x,1"));
        Assert.StartsWith("550", ftp.Send("PORT 127,0,0,1,256,1"));
        Assert.StartsWith("550", ftp.Send("PORT 192,0,2,1,4,1"));
        Assert.StartsWith("150", ftp.Send("STOR a_b_A4_1_C01.jpg"));
        Assert.StartsWith("425", ftp.Read());

        var before = Printed.Files();
        Assert.StartsWith("426", ftp.Store("a_b_A4_1_C01.png", Jpeg));
        Assert.StartsWith("552", ftp.Store("big.jpg", new byte[4000001]));
        Assert.Empty(await Printed.NewAsync(before, seconds: 3));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(app.Home)!, Path.GetFileName(app.Home) + "*.jpg"));
    }
}

public class FtpSessionTests(FtpServ2PrintApp app) : IClassFixture<FtpServ2PrintApp>
{
    [Fact]
    public void FourthSessionIsGreetedAndClosed()
    {
        var sessions = new List<FtpClient>();
        for (var i = 0; i < 3; i++)
        {
            sessions.Add(new FtpClient(app.Port));
            Thread.Sleep(300);
        }
        using (var fourth = new FtpClient(app.Port))
        {
            Assert.StartsWith("220", fourth.Greeting);
            Assert.Null(fourth.Read());
        }
        foreach (var session in sessions)
        {
            Assert.StartsWith("331", session.Send("USER admin"));
            session.Dispose();
        }
    }

    [Fact]
    public void SessionIdleForMoreThan30SecondsIsClosed()
    {
        using var ftp = new FtpClient(app.Port, timeoutSeconds: 90);
        Assert.StartsWith("331", ftp.Send("USER admin"));
        var idle = Stopwatch.StartNew();
        Assert.Null(ftp.Read());
        Assert.InRange(idle.Elapsed.TotalSeconds, 30, 65);
    }
}
