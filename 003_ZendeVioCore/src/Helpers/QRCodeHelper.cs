/*
 * Turns a URL into QR code PNG bytes, returned as object, at error-correction level Q in both
 * overloads; the second passes size and quiet-zone choice on to QRCoder's PngByteQRCodeHelper.
 */
using QRCoder;

namespace ZendeVio.Core.Helpers
{
    public class QRCodeHelper
    {
        public class Models
        {
            public class PostData
            {
                public string url { get; set; }
            }
        }

        public static object GetQRCode(string url, byte[] darkColorRgba, byte[] lightColorRgba)
        {
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            {
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q))
                {
                    using (PngByteQRCode qrCode = new PngByteQRCode(qrCodeData))
                    {
                        // Fixed at 10 pixels per module, with the quiet zone drawn, colored by the
                        // given RGBA arrays.
                        return qrCode.GetGraphic(10, darkColorRgba, lightColorRgba, true);
                    }
                }
            }
        }

        public static object GetQRCode(string url, int size=10, bool drawQuietZones=true)
        {
            return PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.Q, size, drawQuietZones);
        }
    }
}
