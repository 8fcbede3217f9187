// Stand-in for iTextSharp 4.x (iTextSharp.text: Document, PageSize, Rectangle, Image, Phrase, Paragraph, Element, Color): hands drawing to PdfWriter (PdfSharpCore).
using System.IO;
using iTextSharp.text.pdf;
using SixLabors.ImageSharp;
using ImageSharpImage = SixLabors.ImageSharp.Image;

namespace iTextSharp.text
{
    public interface IElement
    {
    }

    public static class Element
    {
        public const int ALIGN_CENTER = 1;
    }

    public class Color
    {
        public static readonly Color BLACK = new Color(0, 0, 0);

        public Color(int red, int green, int blue)
        {
            R = red;
            G = green;
            B = blue;
        }

        internal int R { get; }
        internal int G { get; }
        internal int B { get; }
    }

    public class Rectangle
    {
        // Border bits as in iText: TOP 1, BOTTOM 2, LEFT 4, RIGHT 8
        public const int BOX = 15;

        public Rectangle(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; protected set; }
        public float Height { get; protected set; }
        public int Border { get; set; }
        public Color BorderColor { get; set; }
        public float BorderWidth { get; set; }
    }

    public static class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(595, 842);
    }

    public class Phrase : IElement
    {
        public Phrase(string content)
        {
            Content = content;
        }

        internal string Content { get; }
    }

    public class Paragraph : Phrase
    {
        public Paragraph(string content) : base(content)
        {
        }
    }

    public class Image : Rectangle, IElement
    {
        private Image(byte[] data, float width, float height) : base(width, height)
        {
            Data = data;
            ScaledWidth = width;
            ScaledHeight = height;
        }

        internal byte[] Data { get; }
        internal float ScaledWidth { get; private set; }
        internal float ScaledHeight { get; private set; }
        internal float? AbsoluteX { get; private set; }
        internal float? AbsoluteY { get; private set; }

        // JPEG (3 components) and PNG go to the PDF as they are; other formats (BMP, GIF, ...) and grayscale or CMYK JPEGs,
        // which PdfSharpCore draws as RGB, are converted to PNG
        public static Image GetInstance(string filename)
        {
            var data = File.ReadAllBytes(filename);
            var info = ImageSharpImage.Identify(data, out var format);
            if (info == null)
            {
                throw new IOException(filename + " is not a recognized imageformat.");
            }
            if (format.Name != "PNG" && (format.Name != "JPEG" || info.PixelType.BitsPerPixel != 24))
            {
                using var image = ImageSharpImage.Load(data);
                using var png = new MemoryStream();
                image.SaveAsPng(png);
                data = png.ToArray();
            }
            // One pixel is one point, as iText sizes an image
            return new Image(data, info.Width, info.Height);
        }

        public void ScaleToFit(float fitWidth, float fitHeight)
        {
            var scale = System.Math.Min(fitWidth / Width, fitHeight / Height);
            ScaledWidth = Width * scale;
            ScaledHeight = Height * scale;
        }

        public void SetAbsolutePosition(float absoluteX, float absoluteY)
        {
            AbsoluteX = absoluteX;
            AbsoluteY = absoluteY;
        }
    }

    public class Document
    {
        public Document(Rectangle pageSize)
        {
            PageSize = pageSize;
        }

        internal Rectangle PageSize { get; }
        internal PdfWriter Writer { get; set; }

        public void Open()
        {
            Writer.Open();
        }

        // Like iText, a new page is only started when the current one has content
        public bool NewPage()
        {
            return Writer.NewPage();
        }

        public bool Add(IElement element)
        {
            Writer.Add(element);
            return true;
        }

        public void Close()
        {
            Writer.Close();
        }
    }
}
