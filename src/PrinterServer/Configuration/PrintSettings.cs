/*
 * Plain settings object for printing: an output path, a save-to-disk flag, Spire PDF single-page
 * scaling mode and percentage, and a label page size in millimetres.
 */
using Spire.Pdf.Print;

namespace PrinterServer.Configuration
{
    public class PrintSettings
    {
        public string Path { get; set; }

        public bool SaveToDisc { get; set; }

        public PdfSinglePageScalingMode ScalingMode { get; set; }

        public float ScalingInPercentage { get; set; }

        public int LabellingPageWidthInMM{get ;set ;}

        public int LabellingPageHeightInMM { get; set;}

    }
}
