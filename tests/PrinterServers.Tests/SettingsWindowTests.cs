/*
 * Drives the program's settings window and tray icon on the X display through xdotool, and reads
 * screen pixels with ImageMagick's import to see which field is marked. Every test starts the
 * program through Start, which waits for the tray icon, then finds the window by its title and
 * takes its origin. On adds fixed control offsets to that origin, so clicks and pixel reads land
 * on the controls only while the window keeps its layout. Saved values are read back from the Mono
 * registry file under the program's home, polling until they match or the wait runs out.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace PrinterServers.Tests;

/// <summary>
/// The settings window and the tray icon of FtpServ2Print, driven with xdotool on the X display
/// and read with ImageMagick's import.
/// </summary>
public class SettingsWindowTests
{
    /// <summary>
    /// A regular expression for xdotool's --name search, anchored at both ends, with the brackets
    /// escaped so they match literally.
    /// </summary>
    const string Title = "^Printer Server for Acme Board - \\[Running\\]$";
    /// <summary>
    /// All points are relative to the window origin except TrayIcon, which Click and Pixel use as
    /// an absolute screen point; the End points lie at the right end of a field and are read for
    /// the red error colour.
    /// </summary>
    static readonly (int X, int Y) TrayIcon = (13, 12), Port = (172, 67), UserName = (207, 93), Password = (207, 119),
        Setup = (333, 215), Cancel = (414, 215), PortEnd = (202, 67), UserNameEnd = (274, 93);

    /// <summary>
    /// Runs xdotool with each argument as its own argv entry, so typed text needs no shell quoting,
    /// and returns the trimmed standard output once the process has exited.
    /// </summary>
    internal static string Xdotool(params object[] arguments)
    {
        var start = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument.ToString()!);
        }
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>The id of the first shown window whose name matches, or null after the wait.</summary>
    static string? Window(string name, int seconds = 15)
    {
        var found = "";
        // xdotool prints one window id per line and nothing when no window matches, so an empty
        // result keeps the wait going, and the lambda keeps the last output for the return below.
        WaitFor(() => (found = Xdotool("search", "--onlyvisible", "--name", name)) != "", seconds);
        return found == "" ? null : found.Split('\n')[0];
    }

    static (int X, int Y) Origin(string window)
    {
        var geometry = Xdotool("getwindowgeometry", "--shell", window);
        // Parses the X= and Y= lines of the --shell output, the window's screen position that
        // every On offset starts from.
        return (int.Parse(Regex.Match(geometry, @"X=(\d+)").Groups[1].Value), int.Parse(Regex.Match(geometry, @"Y=(\d+)").Groups[1].Value));
    }

    static void Click((int X, int Y) at, int button = 1, int times = 1)
    {
        // Moves and clicks in one xdotool call, with 200 ms between repeated clicks so that two
        // clicks form a double click; the half second afterwards lets the program react before the
        // next step.
        Xdotool("mousemove", at.X, at.Y, "click", "--repeat", times, "--delay", 200, button);
        Thread.Sleep(500);
    }

    /// <summary>The colour of the pixel at the point, as #RRGGBB.</summary>
    static string Pixel((int X, int Y) at)
    {
        // Crops a 1x1 region of the root window and prints it as text at 8 bits per channel; the
        // regex below picks the #RRGGBB part out of that text.
        var start = new ProcessStartInfo("import", $"-window root -crop 1x1+{at.X}+{at.Y} -depth 8 txt:-") { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        return Regex.Match(process.StandardOutput.ReadToEnd(), "#[0-9A-F]{6}").Value;
    }

    internal static bool WaitFor(Func<bool> condition, int seconds = 15)
    {
        // Polls five times a second, so seconds = 15 allows up to 75 checks; the condition is
        // checked once more after the loop and that result is returned, so a wait of 0 still
        // checks once.
        for (var tick = 0; tick < seconds * 5 && !condition(); tick++)
        {
            Thread.Sleep(200);
        }
        return condition();
    }

    /// <summary>Waits for a message box (a shown window without a title, of one line of text), then presses its OK.</summary>
    static void CloseMessageBox()
    {
        // Lists the geometry of every shown window with an empty name (%@) and accepts one wider
        // than 200 and between 81 and 139 pixels high; Return then presses the box's default
        // button.
        Assert.True(WaitFor(() => Regex.Matches(Xdotool("search", "--onlyvisible", "--name", "^$", "getwindowgeometry", "--shell", "%@"), @"WIDTH=(\d+)\s+HEIGHT=(\d+)")
            .Any(m => int.Parse(m.Groups[1].Value) > 200 && int.Parse(m.Groups[2].Value) is > 80 and < 140)));
        Xdotool("key", "Return");
        Thread.Sleep(500);
    }

    /// <summary>Starts the program, once the tray is there to take its icon.</summary>
    static FtpServ2PrintApp Start(string language = "en_US.UTF-8")
    {
        var app = new FtpServ2PrintApp(language);
        if (!WaitFor(() => Pixel(TrayIcon) == "#808080"))
        {
            // A tray left running would keep every later start from docking its icon.
            app.Dispose();
            Assert.Fail("the tray icon does not show");
        }
        return app;
    }

    static (int X, int Y) On((int X, int Y) form, (int X, int Y) control) => (form.X + control.X, form.Y + control.Y);

    static void Type((int X, int Y) field, string text)
    {
        Click(field);
        // End followed by 12 BackSpaces clears the field only when it holds at most 12 characters,
        // which covers every value these tests type.
        Xdotool("key", "End", "key", "--repeat", 12, "BackSpace", "type", text);
    }

    /// <summary>The value saved under the program's registry key, once it is the expected one.</summary>
    static string Saved(FtpServ2PrintApp app, string name, string expected)
    {
        // Mono keeps CurrentUser registry values in this XML file under the program's home, so
        // reading it shows what the program saved.
        var file = Path.Combine(app.Home, ".mono/registry/CurrentUser/software/plus/printer_server_for_plus_copyboard/values.xml");
        var value = "";
        // Polls for up to 10 seconds and returns the last value read, so when the expected value
        // never appears the assertion shows the value actually saved.
        WaitFor(() => (value = Regex.Match(File.ReadAllText(file), $"name=\"{name}\"\\s+type=\"string\">([^<]*)<").Groups[1].Value) == expected, 10);
        return value;
    }

    [Fact]
    public void TitleIsInTheLanguageOfTheUser()
    {
        using var app = Start("de_DE.UTF-8");
        // The .+ stands for the text between f and r, so the match does not depend on how that
        // letter is encoded.
        Assert.NotNull(Window("^Druckerserver f.+r Acme Board - \\[Running\\]$"));
    }

    [Fact]
    public void SetupChecksTheFieldsThenSavesAndRestartsTheServer()
    {
        using var app = Start();
        var form = Origin(Window(Title)!);

        // 70000 is above 65535, the highest TCP port, so Setup must refuse it, mark the port field
        // red and keep the saved port unchanged.
        Type(On(form, Port), "70000");
        Click(On(form, Setup));
        CloseMessageBox();
        Assert.Equal("#FF0000", Pixel(On(form, PortEnd)));
        Assert.Equal(app.Port.ToString(), Saved(app, "port", "70000"));

        // A port that is free now, so the restarted server can listen on it.
        var newPort = RegisterServer.FreePort();
        Type(On(form, Port), newPort.ToString());
        // A user name the program refuses while the new port passes, so only the user name field
        // may stay red.
        Type(On(form, UserName), "a&b");
        Click(On(form, Setup));
        CloseMessageBox();
        Assert.Equal("#FF0000", Pixel(On(form, UserNameEnd)));
        Assert.NotEqual("#FF0000", Pixel(On(form, PortEnd)));

        Type(On(form, UserName), "bob");
        Type(On(form, Password), "secret");
        Click(On(form, Setup));
        Assert.Equal("bob", Saved(app, "username", "bob"));
        Assert.Equal("secret", Saved(app, "password", "secret"));
        Assert.Equal(newPort.ToString(), Saved(app, "port", newPort.ToString()));
        // After a valid Setup the window hides; the one-second wait keeps this check short.
        Assert.Null(Window(Title, seconds: 1));
        // Logging in on the new port shows the server restarted with the saved port and
        // credentials: 331 asks for the password and 230 confirms the login.
        using var ftp = new FtpClient(newPort);
        Assert.StartsWith("331", ftp.Send("USER bob"));
        Assert.StartsWith("230", ftp.Send("PASS secret"));
    }

    [Fact]
    public void CancelPutsTheSavedValuesBack()
    {
        using var app = Start();
        var form = Origin(Window(Title)!);

        Type(On(form, Port), "1234");
        Type(On(form, UserName), "zed");
        Click(On(form, Cancel));
        Assert.Null(Window(Title, seconds: 1));

        // A double click on the tray icon shows the window again; the origin taken earlier is
        // reused, so this relies on the window reappearing at the same place.
        Click(TrayIcon, times: 2);
        Assert.NotNull(Window(Title));
        // Setup on the restored fields saves them, so the registry must show the values Cancel put
        // back, not the ones typed before it.
        Click(On(form, Setup));
        Assert.Equal("admin", Saved(app, "username", "admin"));
        Assert.Equal(app.Port.ToString(), Saved(app, "port", app.Port.ToString()));
    }

    [Fact]
    public void ExitInTheTrayMenuEndsTheProgram()
    {
        using var app = Start();
        Assert.NotNull(Window(Title));

        // The right click opens the tray menu; the next click lands 30 pixels right of and 63
        // below the icon, inside that menu.
        Click(TrayIcon, button: 3);
        Click((TrayIcon.X + 30, TrayIcon.Y + 63));
        Assert.True(app.Process.WaitForExit(15000));
        // A refused connection on the server's port shows the FTP server ended with the process.
        Assert.Throws<System.Net.Sockets.SocketException>(() => new FtpClient(app.Port));
    }
}
