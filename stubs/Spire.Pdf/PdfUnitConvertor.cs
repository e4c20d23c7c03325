// Stand-in for Spire.Pdf's unit conversion (not served by any registry): points and 96-dpi pixels.
namespace Spire.Pdf.Graphics
{
    public enum PdfGraphicsUnit { Point, Pixel }

    public class PdfUnitConvertor
    {
        public float ConvertUnits(float value, PdfGraphicsUnit from, PdfGraphicsUnit to)
        {
            return value * PerInch(to) / PerInch(from);
        }

        private static float PerInch(PdfGraphicsUnit unit)
        {
            return unit == PdfGraphicsUnit.Pixel ? 96F : 72F;
        }
    }
}
