// Stand-in for Spire.Pdf (not served by any registry): reads pages and the subject through PDFsharp,
// saves the loaded bytes and prints them on a CUPS printer with lp.
using System.Diagnostics;
using System.Drawing;
using PdfSharp.Pdf.IO;
using Spire.Pdf.Print;

namespace Spire.Pdf
{
    public enum FileFormat { PDF }

    public class PdfDocumentInformation
    {
        public string? Subject { get; internal set; }
    }

    public class PdfPageBase
    {
        /// <summary>Page size in points.</summary>
        public SizeF Size { get; internal set; }
    }

    public class PdfDocument : IDisposable
    {
        private byte[] _content = Array.Empty<byte>();

        public List<PdfPageBase> Pages { get; } = new List<PdfPageBase>();

        public PdfDocumentInformation DocumentInformation { get; } = new PdfDocumentInformation();

        public PdfPrintSettings PrintSettings { get; } = new PdfPrintSettings();

        public void LoadFromFile(string fileName)
        {
            Load(File.ReadAllBytes(fileName));
        }

        /// <summary>Reads the whole stream, wherever its position stands.</summary>
        public void LoadFromStream(Stream stream)
        {
            var buffer = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(buffer);
            Load(buffer.ToArray());
        }

        private void Load(byte[] content)
        {
            using var document = PdfReader.Open(new MemoryStream(content), PdfDocumentOpenMode.Import);
            Pages.Clear();
            foreach (var page in document.Pages)
            {
                Pages.Add(new PdfPageBase { Size = new SizeF((float)page.Width.Point, (float)page.Height.Point) });
            }
            DocumentInformation.Subject = string.IsNullOrEmpty(document.Info.Subject) ? null : document.Info.Subject;
            _content = content;
        }

        public void SaveToFile(string fileName, FileFormat fileFormat)
        {
            // The fileFormat argument is ignored here: the bytes as loaded are written back
            // unchanged, whereas Spire.Pdf writes out its own document model in the chosen format.
            // Changes made after loading would therefore not show up in the saved file.
            File.WriteAllBytes(fileName, _content);
        }

        /// <summary>Lets go of the loaded bytes; nothing native is held.</summary>
        public void Dispose()
        {
            _content = Array.Empty<byte>();
            Pages.Clear();
        }

        /// <summary>Hands the document to the CUPS printer PrintSettings.PrinterName.</summary>
        public void Print()
        {
            var file = System.IO.Path.GetTempFileName();
            File.WriteAllBytes(file, _content);
            try
            {
                var lp = new ProcessStartInfo("lp") { RedirectStandardError = true, RedirectStandardOutput = true };
                foreach (var argument in PrintSettings.LpArguments())
                {
                    lp.ArgumentList.Add(argument);
                }
                lp.ArgumentList.Add(file);
                // Spire.Pdf prints through .NET's printing services. This stub instead runs lp and
                // waits for it to exit, and it throws if lp reports failure.
                using var process = Process.Start(lp)!;
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("lp failed: " + error.Trim());
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
