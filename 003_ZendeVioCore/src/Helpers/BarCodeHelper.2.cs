/*
 * Draws a Code 128 barcode in black on white from a text string and returns it as PNG bytes, typed
 * as object. The nested PostData class holds the same five inputs that GetBarCode takes as
 * parameters.
 */
using System;
using System.Drawing;
using System.IO;
using BarcodeStandard;
using static BarcodeStandard.Barcode;
using SkiaSharp;

namespace ZendeVio.Core.Helpers
{
    public class BarCodeHelper
    {

        public static object GetBarCode(string txt, bool showTxt, float fontSize, int width=250, int height=100)
        {

            // LabelFont.Size is set inside the initializer, so the font size applies only when
            // IncludeLabel, taken from showTxt, shows the text under the bars.
            var barcode = new BarcodeStandard.Barcode()
            {
                IncludeLabel = showTxt,
                LabelFont = { Size = fontSize }
            };

            barcode.Encode(BarcodeStandard.Type.Code128, txt, SKColors.Black, SKColors.White, width, height);


            // The image is written into a memory stream and copied out with ToArray, so the
            // returned byte array stays valid after the using block disposes the stream.
            using (MemoryStream mStream = new MemoryStream())
            {
                barcode.SaveImage(mStream, SaveTypes.Png);
                return mStream.ToArray(); //SAVE FILE (in Bytes)
            }

        }

        public class Models { 
        
            public Models()
            {
            }

            public class PostData
            {
                /// <summary>
                /// URL
                /// </summary>
                public string txt { get; set; }

                public bool showTxt { get; set; }

                public float fontSize { get; set; }
                public int width { get; set; }
                public int height { get; set; }


            }

        }
    }
}
