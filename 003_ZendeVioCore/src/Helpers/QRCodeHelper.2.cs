/*
 * Makes QR code images as PNG byte arrays and returns them typed as object. Both overloads use
 * error-correction level Q. One overload takes explicit dark and light RGBA colours. The other
 * takes a module size and whether to draw the quiet zone. PostData carries only the url to encode.
 */
using QRCoder;

using ZendeVio.Core.Entities;
using static QRCoder.QRCodeGenerator;
using SkiaSharp;

namespace ZendeVio.Core.Helpers
{
    public class QRCodeHelper
    {
        public static object GetQRCode(string url, byte[] darkColorRgba, byte[] lightColorRgba)
        {
            // Each module is drawn 10 pixels wide. The two byte arrays set the dark and light
            // colours, and the final true draws the quiet-zone border.
            using (QRCodeGenerator qRCodeGenerator = new QRCodeGenerator())
            using (QRCodeData qRCodeData = qRCodeGenerator.CreateQrCode(url, ECCLevel.Q, false, false, EciMode.Default, -1))
            using (PngByteQRCode pngByteQRCode = new PngByteQRCode(qRCodeData))
                return pngByteQRCode.GetGraphic(10, darkColorRgba, lightColorRgba, true);
        }

        public static object GetQRCode(string url, int size = 10, bool drawQuietZones = true)
        {
            // Unlike the colour overload, the module size here comes from the caller, and the
            // default of 10 matches the other overload.
            return PngByteQRCodeHelper.GetQRCode(url, ECCLevel.Q, size, drawQuietZones);

        }

        public class Models
        {

            public Models()
            {
            }

            public class PostData
            {
                /// <summary>
                /// URL
                /// </summary>
                public string url { get; set; }
            }
        }
    }
}
