// Stand-in for iTextSharp 4.x (iTextSharp.text.pdf: PdfWriter, PdfName, PdfContentByte, ColumnText): writes the PDF with PdfSharpCore.
using System.IO;
using iTextSharp.text;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace iTextSharp.text.pdf
{
    public class PdfName
    {
        public PdfName(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    public class PdfContentByte
    {
        internal PdfContentByte(PdfWriter writer)
        {
            Writer = writer;
        }

        internal PdfWriter Writer { get; }
    }

    public static class ColumnText
    {
        public static void ShowTextAligned(PdfContentByte canvas, int alignment, Phrase phrase, float x, float y, float rotation)
        {
            canvas.Writer.ShowText(phrase.Content, alignment, x, y, rotation);
        }
    }

    public class PdfWriter
    {
        public static readonly PdfName PDF_VERSION_1_5 = new PdfName("1.5");

        // iText's default: 36 pt margins, Helvetica 12 pt with 18 pt leading (DejaVu Sans here: PdfSharpCore embeds a TrueType font)
        private const double Margin = 36;
        private const double Leading = 18;
        private readonly Document document;
        private readonly Stream stream;
        private readonly PdfDocument pdf = new PdfDocument();
        private readonly XFont font = new XFont("DejaVu Sans", 12);
        private XGraphics graphics;
        private double flowTop;
        private bool closed;

        private PdfWriter(Document document, Stream stream)
        {
            this.document = document;
            this.stream = stream;
            DirectContent = new PdfContentByte(this);
        }

        public static PdfWriter GetInstance(Document document, Stream os)
        {
            var writer = new PdfWriter(document, os);
            document.Writer = writer;
            return writer;
        }

        public PdfContentByte DirectContent { get; }

        public int CompressionLevel
        {
            set
            {
                pdf.Options.CompressContentStreams = value != 0;
                // iText passes any level from 0 to 9 to its deflater, but only three modes exist
                // here: 9 gives best compression, 0 and 1 give best speed, and 0 also turns
                // content compression off. Every level from 2 to 8 gives the default mode.
                pdf.Options.FlateEncodeMode = value >= 9 ? PdfFlateEncodeMode.BestCompression : value <= 1 ? PdfFlateEncodeMode.BestSpeed : PdfFlateEncodeMode.Default;
            }
        }

        public void SetPdfVersion(PdfName version)
        {
            var parts = version.Name.Split('.');
            pdf.Version = int.Parse(parts[0]) * 10 + int.Parse(parts[1]);
        }

        // PdfSharpCore writes no object streams; full compression here compresses every stream it can
        public void SetFullCompression()
        {
            pdf.Options.CompressContentStreams = true;
            pdf.Options.UseFlateDecoderForJpegImages = PdfUseFlateDecoderForJpegImages.Automatic;
        }

        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            graphics?.Dispose();
            graphics = null;
            if (pdf.PageCount == 0)
            {
                throw new IOException("The document has no pages.");
            }
            pdf.Save(stream, true);
        }

        internal void Open()
        {
            flowTop = Margin;
        }

        internal bool NewPage()
        {
            if (graphics == null)
            {
                return false;
            }
            graphics.Dispose();
            graphics = null;
            flowTop = Margin;
            return true;
        }

        internal void Add(IElement element)
        {
            // Unlike iText, this flow never wraps a phrase and never starts a new page when
            // content runs past the bottom margin. Each phrase is a single line at the left
            // margin, and a flowing image goes below the last element wherever that lands.
            var gfx = Page();
            if (element is Image image)
            {
                var xImage = XImage.FromStream(() => new MemoryStream(image.Data));
                var left = image.AbsoluteX ?? Margin;
                var top = image.AbsoluteY.HasValue ? PageHeight - image.AbsoluteY.Value - image.ScaledHeight : flowTop;
                gfx.DrawImage(xImage, left, top, image.ScaledWidth, image.ScaledHeight);
                DrawBorder(gfx, image, left, top);
                if (!image.AbsoluteY.HasValue)
                {
                    flowTop += image.ScaledHeight;
                }
            }
            else if (element is Phrase phrase)
            {
                flowTop += Leading;
                gfx.DrawString(phrase.Content, font, XBrushes.Black, Margin, flowTop);
            }
        }

        internal void ShowText(string text, int alignment, float x, float y, float rotation)
        {
            var gfx = Page();
            var width = gfx.MeasureString(text, font).Width;
            // iText alignment: 0 left, ALIGN_CENTER 1, 2 right
            var offset = alignment == Element.ALIGN_CENTER ? width / 2 : alignment == 2 ? width : 0;
            var state = gfx.Save();
            gfx.RotateAtTransform(-rotation, new XPoint(x, PageHeight - y));
            gfx.DrawString(text, font, XBrushes.Black, x - offset, PageHeight - y);
            gfx.Restore(state);
        }

        private double PageHeight => document.PageSize.Height;

        private XGraphics Page()
        {
            if (graphics == null)
            {
                var page = pdf.AddPage();
                page.Width = document.PageSize.Width;
                page.Height = document.PageSize.Height;
                graphics = XGraphics.FromPdfPage(page);
            }
            return graphics;
        }

        // The border lies inside the image's edges, as iText draws it
        private void DrawBorder(XGraphics gfx, Image image, double left, double top)
        {
            if (image.Border == 0 || image.BorderWidth <= 0)
            {
                return;
            }
            var color = image.BorderColor ?? Color.BLACK;
            var pen = new XPen(XColor.FromArgb(color.R, color.G, color.B), image.BorderWidth);
            var half = image.BorderWidth / 2;
            double x1 = left + half, y1 = top + half, x2 = left + image.ScaledWidth - half, y2 = top + image.ScaledHeight - half;
            if ((image.Border & 1) != 0) gfx.DrawLine(pen, left, y1, left + image.ScaledWidth, y1);
            if ((image.Border & 2) != 0) gfx.DrawLine(pen, left, y2, left + image.ScaledWidth, y2);
            if ((image.Border & 4) != 0) gfx.DrawLine(pen, x1, top, x1, top + image.ScaledHeight);
            if ((image.Border & 8) != 0) gfx.DrawLine(pen, x2, top, x2, top + image.ScaledHeight);
        }
    }
}
