using System.Drawing;
using System.Drawing.Imaging;
using PdfSharp.Pdf.IO;
using Xunit;

// The tests share one CUPS printer and one process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterServers.Tests;

/// <summary>
/// What the CUPS printer PDF (cups-pdf) has printed: one PDF per job in ~/PDF.
/// </summary>
static class Printed
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    public static string[] Files() => Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.pdf") : [];

    /// <summary>Waits until count files have come after before, and returns the new ones.</summary>
    public static async Task<string[]> NewAsync(string[] before, int count = 1, int seconds = 30)
    {
        for (var tick = 0; tick < seconds * 10 && Files().Except(before).Count() < count; tick++)
        {
            await Task.Delay(100);
        }
        await Task.Delay(1000);
        return Files().Except(before).ToArray();
    }

    /// <summary>Width and height of the first page, in points.</summary>
    public static (double Width, double Height) PageSize(string file)
    {
        using var document = PdfReader.Open(file, PdfDocumentOpenMode.Import);
        return (document.Pages[0].Width.Point, document.Pages[0].Height.Point);
    }

    /// <summary>The colour in the middle of the first page, rendered by pdftoppm.</summary>
    public static Color Centre(string file)
    {
        var png = Path.GetTempFileName();
        using (var pdftoppm = System.Diagnostics.Process.Start("pdftoppm", $"-png -r 20 -singlefile \"{file}\" {png}"))
        {
            pdftoppm.WaitForExit();
        }
        using var page = new Bitmap(png + ".png");
        return page.GetPixel(page.Width / 2, page.Height / 2);
    }

    public static byte[] Picture(ImageFormat format)
    {
        using var bitmap = new Bitmap(200, 100);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.FillEllipse(Brushes.Red, 10, 10, 180, 80);
        }
        var stream = new MemoryStream();
        bitmap.Save(stream, format);
        return stream.ToArray();
    }

    public static readonly string RepositoryRoot = FindRoot(AppContext.BaseDirectory);

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "PrinterServers.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}
