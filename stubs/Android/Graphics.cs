// Stand-in for Mono.Android's Android.Graphics (Color, BitmapFactory bounds decoding), Android.Webkit.MimeTypeMap and Android.Media.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb)
        {
            Argb = argb;
        }

        public int Argb { get; }

        public static Color ParseColor(string colorString)
        {
            // Accepts only #RRGGBB and #AARRGGBB; Android's ParseColor also takes names such as
            // red.
            if (colorString.Length != 7 && colorString.Length != 9 || colorString[0] != '#')
            {
                throw new ArgumentException("Unknown color", nameof(colorString));
            }
            long value = long.Parse(colorString.Substring(1), NumberStyles.HexNumber);
            if (colorString.Length == 7)
            {
                value |= 0xFF000000;
            }
            return new Color((int)value);
        }
    }

    public class Bitmap
    {
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InJustDecodeBounds { get; set; }
            public string OutMimeType { get; set; }
        }

        /// <summary>
        /// Needs non-null opts with InJustDecodeBounds set, and fills only OutMimeType. Android
        /// accepts null options, decodes full bitmaps, and also sets OutWidth and OutHeight.
        /// </summary>
        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            if (!opts.InJustDecodeBounds)
            {
                throw new NotSupportedException("The stand-in decodes bounds only.");
            }
            opts.OutMimeType = null;
            if (!File.Exists(pathName))
            {
                return null;
            }
            var header = new byte[12];
            using (var stream = File.OpenRead(pathName))
            {
                stream.ReadAtLeast(header, header.Length, false);
            }
            string ascii = Encoding.ASCII.GetString(header);
            if (header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
            {
                opts.OutMimeType = "image/jpeg";
            }
            else if (header[0] == 0x89 && ascii.Substring(1, 7) == "PNG\r\n\u001a\n")
            {
                opts.OutMimeType = "image/png";
            }
            else if (ascii.StartsWith("BM"))
            {
                opts.OutMimeType = "image/bmp";
            }
            else if (ascii.StartsWith("GIF87a") || ascii.StartsWith("GIF89a"))
            {
                opts.OutMimeType = "image/gif";
            }
            else if (ascii.StartsWith("RIFF") && ascii.Substring(8, 4) == "WEBP")
            {
                opts.OutMimeType = "image/webp";
            }
            return null;
        }
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap
    {
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { "csv", "text/csv" }, { "txt", "text/plain" }, { "html", "text/html" }, { "xml", "text/xml" },
            { "zip", "application/zip" }, { "pdf", "application/pdf" }, { "json", "application/json" },
            { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" }, { "png", "image/png" }, { "bmp", "image/bmp" },
            { "gif", "image/gif" }, { "webp", "image/webp" }
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension)
        {
            // Only the extensions listed above are known and others give null, where Android's map
            // covers many more.
            return extension != null && Types.TryGetValue(extension, out string type) ? type : null;
        }
    }
}

namespace Android.Media
{
    internal static class MediaNamespace
    {
    }
}
