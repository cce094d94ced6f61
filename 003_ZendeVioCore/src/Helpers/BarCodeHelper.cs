using System;
using System.IO;
using BarcodeStandard;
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
        /// typed as object.
        /// </summary>
        public static object GetBarCode(string txt, bool showTxt, float fontSize, int width=250, int height=100)
        {
            BarcodeStandard.Barcode barcode = new BarcodeStandard.Barcode();

            // The label settings are set before Encode, which draws the image from them.
            barcode.IncludeLabel = showTxt;
            barcode.LabelFont.Size = fontSize;

            barcode.Encode(BarcodeStandard.Type.Code128, txt, SKColors.Black, SKColors.White, width, height);

            using (var ms = new MemoryStream())
            {
                barcode.SaveImage(ms, BarcodeStandard.SaveTypes.Png);
                return ms.ToArray();
            }

        }
    }
}
