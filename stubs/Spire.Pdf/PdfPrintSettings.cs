// Stand-in for Spire.Pdf's print settings (not served by any registry): turned into lp options.
using System.Drawing.Printing;
using System.Globalization;

namespace Spire.Pdf.Print
{
    public enum PdfSinglePageScalingMode { FitSize, ActualSize, CustomScale }

    public class PdfPrintSettings
    {
        private PdfSinglePageScalingMode _scalingMode = PdfSinglePageScalingMode.FitSize;
        private float _customScaling = 100;

        public string? PrinterName { get; set; }

        public string? DocumentName { get; set; }

        public PrintController? PrintController { get; set; }

        /// <summary>Width and height in hundredths of an inch, as System.Drawing keeps them.</summary>
        public PaperSize? PaperSize { get; set; }

        public void SelectSinglePageLayout(PdfSinglePageScalingMode pageScalingMode, bool autoPortraitOrLandscape, float customScaling)
        {
            // autoPortraitOrLandscape is ignored here, whereas Spire.Pdf uses it to turn each page
            // to portrait or landscape to suit the paper.
            _scalingMode = pageScalingMode;
            _customScaling = customScaling;
        }

        internal IEnumerable<string> LpArguments()
        {
            if (!string.IsNullOrEmpty(PrinterName)) { yield return "-d"; yield return PrinterName; }
            if (!string.IsNullOrEmpty(DocumentName)) { yield return "-t"; yield return DocumentName; }
            if (PaperSize != null)
            {
                yield return "-o";
                yield return string.Format(CultureInfo.InvariantCulture, "media=Custom.{0}x{1}in", PaperSize.Width / 100.0, PaperSize.Height / 100.0);
            }
            yield return "-o";
            yield return _scalingMode switch
            {
                PdfSinglePageScalingMode.ActualSize => "print-scaling=none",
                PdfSinglePageScalingMode.CustomScale => "natural-scaling=" + ((int)_customScaling).ToString(CultureInfo.InvariantCulture),
                _ => "print-scaling=fit",
            };
        }
    }
}
