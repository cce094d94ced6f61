using System;
using System.IO;
using SkiaSharp;

namespace ZendeVio.Core.Helpers
{
    public class BarCodeHelper
    {
        public class Models
        {
            public class PostData
            {
                public string txt { get; set; }
                public bool showTxt { get; set; }
                public float fontSize { get; set; }
                public int width { get; set; }
                public int height { get; set; }
            }
        }

        /// <summary>
        /// Encodes txt as Code128, black on white, at width by height pixels, and returns PNG bytes
        /// typed as object. isSimple adds txt as a label under the bars, in fontSize pixels.
        /// </summary>
        public static object GetBarCode(string txt, bool isSimple = false, float fontSize = 0f, int width=250, int height=100)
        {
            bool showLabel = isSimple && fontSize > 0;
            int labelHeight = showLabel ? (int)Math.Ceiling(fontSize * 1.4f) : 0;
            int barHeight = Math.Max(1, height - labelHeight);

            // ZXing draws the bars (with its quiet zone) as a matrix at least width wide.
            var matrix = new ZXing.OneD.Code128Writer().encode(txt, ZXing.BarcodeFormat.CODE_128, width, barHeight);

            using (var bitmap = new SKBitmap(matrix.Width, barHeight + labelHeight))
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                using (var bar = new SKPaint { Color = SKColors.Black, IsAntialias = false })
                {
                    for (int x = 0; x < matrix.Width; x++)
                    {
                        if (matrix[x, 0])
                        {
                            canvas.DrawRect(x, 0, 1, barHeight, bar);
                        }
                    }
                    if (showLabel)
                    {
                        using (var font = new SKFont(SKTypeface.Default, fontSize))
                        {
                            bar.IsAntialias = true;
                            canvas.DrawText(txt, matrix.Width / 2f, barHeight + fontSize, SKTextAlign.Center, font, bar);
                        }
                    }
                }
                canvas.Flush();

                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return data.ToArray();
                }
            }
        }
    }
}
