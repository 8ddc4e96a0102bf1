using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using InvoiceAI.Application.ProblemReports;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    /// <summary>
    /// Свертка кадра диагностики в JPEG под потолок размера. Ширина и качество
    /// подбираются каскадом: сначала сохраняем геометрию кадра, снижая только сжатие, и лишь
    /// после этого ужимаем кадр. Предел по умолчанию — 700 КБ.
    /// </summary>
    public static class ScreenshotEncoder
    {
        /// <summary>Потолок размера JPEG-кадра в байтах.</summary>
        public const int TargetBytes = 700 * 1024;

        /// <summary>
        /// Каскад ширин кадра, от большей к меньшей. Кадр уже заданной ширины не растягивается.
        /// </summary>
        public static readonly int[] Widths = { 1600, 1280, 960, 640 };
        /// <summary>
        /// Each width tries these qualities from best to worst, and the first result under the
        /// limit wins. That means at most 16 encodes per frame.
        /// </summary>
        public static readonly long[] Qualities = { 75, 60, 45, 30 };

        private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders()
            .First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

        public static ScreenshotImage Encode(Bitmap source, int targetBytes = TargetBytes)
        {
            // Widths larger than the source collapse to the source width, and Distinct stops that
            // width being encoded twice. Example: a 1000 px source tries 1000, 960 and 640.
            foreach (var width in Widths.Select(limit => Math.Min(limit, source.Width)).Distinct())
            {
                // At the source width scaled is null, so the using disposes nothing and the
                // caller's bitmap stays alive.
                using (var scaled = width == source.Width ? null : Scale(source, width))
                {
                    var image = scaled ?? source;
                    foreach (var quality in Qualities)
                    {
                        var bytes = Jpeg(image, quality);
                        if (bytes.Length <= targetBytes)
                            return new ScreenshotImage(bytes, image.Width, image.Height);
                    }
                }
            }
            // Null when even 640 px at quality 30 is over the limit.
            return null;
        }

        private static Bitmap Scale(Bitmap source, int maxWidth)
        {
            // Height keeps the aspect ratio and is never below 1. Example: 1920x1080 scaled to
            // 1280 gives 720.
            var height = Math.Max(1, (int)Math.Round((double)source.Height * maxWidth / source.Width));
            var scaled = new Bitmap(maxWidth, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(scaled))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, new Rectangle(0, 0, maxWidth, height));
            }
            return scaled;
        }

        private static byte[] Jpeg(Bitmap bitmap, long quality)
        {
            using (var parameters = new EncoderParameters(1))
            using (var stream = new MemoryStream())
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                bitmap.Save(stream, JpegCodec, parameters);
                return stream.ToArray();
            }
        }
    }
}
