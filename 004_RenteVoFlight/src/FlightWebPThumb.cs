/*
 * Shrinks an encoded raster image so neither side exceeds a limit, re-encodes it as lossy WebP and
 * returns it as a base64 data URI string; the companion method turns such a URI back into raw
 * bytes by decoding whatever follows its first comma.
 */
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Processing;

namespace RenteVo.Flight
{
    /// <summary>PNG PLOT preview → WebP data URI for embedding in JSON (plugin → web).</summary>
    internal static class FlightWebPThumb
    {
        public const int DefaultMaxEdge = 480;
        public const int DefaultQuality = 70;
        public const string DataUriPrefix = "data:image/webp;base64,";

        /// <summary>
        /// Null or empty input throws before any decoding is attempted; images already within the
        /// limit are encoded at their own size.
        /// </summary>
        public static string EncodeDataUri(byte[] pngOrRasterBytes, int maxEdge = DefaultMaxEdge, int quality = DefaultQuality)
        {
            if (pngOrRasterBytes == null || pngOrRasterBytes.Length == 0)
            {
                throw new ArgumentException("Empty image bytes", nameof(pngOrRasterBytes));
            }

            using var image = Image.Load(pngOrRasterBytes);
            if (image.Width > maxEdge || image.Height > maxEdge)
            {
                // ResizeMode.Max fits the image inside the square box while keeping its aspect
                // ratio, so 1920x1080 becomes 480x270.
                image.Mutate(ctx => ctx.Resize(new ResizeOptions
                {
                    Size = new SixLabors.ImageSharp.Size(maxEdge, maxEdge),
                    Mode = ResizeMode.Max
                }));
            }

            using var ms = new MemoryStream();
            var encoder = new WebpEncoder
            {
                Quality = Math.Clamp(quality, 1, 100),
                FileFormat = WebpFileFormatType.Lossy
            };
            image.Save(ms, encoder);
            return DataUriPrefix + Convert.ToBase64String(ms.ToArray());
        }

        public static byte[] TryDecodeDataUri(string dataUri)
        {
            if (string.IsNullOrWhiteSpace(dataUri))
            {
                return null;
            }

            // The header before the comma is not checked; a missing comma, a comma as the last
            // character or invalid base64 all yield null.
            var comma = dataUri.IndexOf(',');
            if (comma < 0 || comma >= dataUri.Length - 1)
            {
                return null;
            }

            try
            {
                return Convert.FromBase64String(dataUri.Substring(comma + 1));
            }
            catch
            {
                return null;
            }
        }
    }
}
