/*
 * Accepts uploaded images and documents from an HTTP form, stores them in a per-day folder under a
 * given upload directory, and returns a URL path under /upload. Image uploads go through
 * UploadImage, which checks the extension, builds the file name and hands the stream to
 * SaveUploadedImg. That method decodes the image through CreateCodec, corrects its orientation
 * with ApplyOrigin, shrinks it to fit a bounding box and writes it through SaveBitmap. SaveImg
 * reuses CreateCodec and SaveBitmap to re-encode a stream unchanged, taking the format from the
 * target path. Document uploads skip decoding and copy the bytes straight to disk.
 */
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using ZendeVio.Core.Su;
using Microsoft.AspNetCore.Http;
using SkiaSharp;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ZendeVio.Core.Helpers
{
    public class FileHelper
    {
        #region 上傳圖片

        /// <summary>
        /// 上傳圖片，儲存圖片為原本格式
        /// </summary>
        /// <returns></returns>
        public static object _UploadImage(int? width, int? height, int ratio, HttpRequest request, string _uploadDirectory)
        {
            // Passing false means the stored file is PNG, not the uploaded format, because
            // UploadImage replaces the extension with .png whenever asJpg is false.
            return UploadImage(width, height, ratio, request, _uploadDirectory, false);
        }

        /// <summary>
        /// 上傳圖片，儲存圖片為jpg格式
        /// </summary>
        /// <returns></returns>
        public static object _UploadImageAsJpg(int? width, int? height, int ratio, HttpRequest request, string _uploadDirectory)
        {
            return UploadImage(width, height, ratio, request, _uploadDirectory, true);
        }

        /// <summary>
        /// 上傳檔圖片，正規化影像方向與縮放
        /// </summary>
        /// <param name="width">目標寬度</param>
        /// <param name="height">目標高度</param>
        /// <param name="ratio">JPEG 品質 0-100（PNG 無效，固定無損）</param>
        /// <param name="request">HttpReqeust，通常為Request</param>
        /// <param name="asJpg">儲存為jpg格式</param>
        /// <param name="_uploadDirectory">上傳目錄</param>
        /// <returns></returns>
        static object UploadImage(int? width, int? height, int ratio, HttpRequest request, string _uploadDirectory, bool asJpg)
        {
            // One timestamp feeds both the yyyyMMdd folder and the file name, so the folder always
            // matches the date prefix of the name even near midnight.
            var t = DateTime.Now;
            string folder = t.ToString("yyyyMMdd");
            Directory.CreateDirectory(_uploadDirectory + "/" + folder);

            // Only the first file in the form is read; any further files are ignored.
            IFormFile file = request.Form.Files[0];
            string ext = System.IO.Path.GetExtension(file.FileName);
            Stream oStream = file.OpenReadStream();
            // The leading and trailing commas make the lookup match whole extensions only:
            // "photo.JPG" probes ",.jpg," and is found, while ".jp" probes ",.jp," and a name with
            // no extension probes ",,", and neither of those is found.
            string imageFileExts = ",.jpg,.jpeg,.png,.webp,.gif,";
            if (!imageFileExts.Contains("," + ext.ToLower() + ","))
            {
                Debug.AppendLog("ImageFileExts.Contains: (" + ext.ToLower() + "): "
                    + imageFileExts.Contains("," + ext.ToLower() + ",").ToString());
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }
            // The stored extension depends only on asJpg, so a .gif or .webp upload is re-encoded
            // and written as .jpg or .png.
            ext = asJpg ? ".jpg" : ".png";
            // A millisecond timestamp plus a random suffix requested with length 5 lowers the
            // chance that two uploads in the same millisecond get the same name.
            string filename = t.ToString("yyyyMMddHHmmssfff") + CryptographicHelper.GetSpecificLengthRandomString(5, true);
            string outPath = $"{_uploadDirectory}/{folder}/{filename + ext}";
            SaveUploadedImg(oStream, outPath, width, height, ratio, asJpg);
            // The returned path is always /upload/ plus the folder and file name, whatever the
            // physical _uploadDirectory is.
            return $"/upload/{folder}/{filename + ext}";
        }

        /// <summary>
        /// Normalizes EXIF orientation, optionally resizes, and encodes the result.
        /// </summary>
        private static void SaveUploadedImg(Stream oStream, string outPath, int? maxWidth, int? maxHeight, int quality, bool asJpg)
        {
            // Any failure is logged in full and then rethrown unchanged, so callers still see the
            // original exception type.
            try
            {
                using var codec = CreateCodec(oStream);

                using var raw = SKBitmap.Decode(codec);
                if (raw == null) throw new InvalidDataException("圖片解碼失敗");

                // Apply EXIF orientation first so width/height reflect the visual result
                using var oriented = ApplyOrigin(raw, codec.EncodedOrigin);

                // Null limits default to 2000 per side. The image is only ever shrunk, never
                // enlarged.
                int outputWidth = maxWidth ?? 2000;
                int outputHeight = maxHeight ?? 2000;

                SKBitmap? resized = null;
                if (oriented.Width > outputWidth || oriented.Height > outputHeight)
                {
                    // Taking the smaller of the two ratios fits the image inside the box and keeps
                    // its aspect ratio: 4000x3000 into 2000x2000 gives min(0.5, 0.667) = 0.5 and a
                    // 2000x1500 result.
                    double scale = Math.Min((double)outputWidth / oriented.Width, (double)outputHeight / oriented.Height);
                    // Math.Max keeps each side at least one pixel when rounding would reach zero,
                    // as for a 10000x2 image scaled by 0.2.
                    var info = new SKImageInfo(
                        Math.Max(1, (int)Math.Round(oriented.Width * scale)),
                        Math.Max(1, (int)Math.Round(oriented.Height * scale)),
                        oriented.ColorType, oriented.AlphaType);

                    resized = oriented.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell))
                              ?? throw new InvalidOperationException("圖片縮放失敗");
                }

                // Disposes the resized copy when one was made. output only points at either this
                // copy or oriented, and each of those already has its own using.
                using var resizedOwner = resized;
                var output = resized ?? oriented;

                if (asJpg)
                {
                    // Flatten transparent pixels onto white — JPEG has no alpha channel
                    using var flat = new SKBitmap(new SKImageInfo(output.Width, output.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
                    // The canvas is closed before the flattened bitmap is encoded.
                    using (var canvas = new SKCanvas(flat))
                    {
                        canvas.Clear(SKColors.White);
                        canvas.DrawBitmap(output, 0, 0);
                    }

                    SaveBitmap(flat, outPath, SKEncodedImageFormat.Jpeg, quality);
                }
                else
                {
                    // PNG is inherently lossless — quality param has no effect
                    SaveBitmap(output, outPath, SKEncodedImageFormat.Png, 100);
                }
            }
            catch (Exception ex)
            {
                ZendeVio.Core.Su.Debug.AppendLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// 儲存上傳圖片
        /// </summary>
        /// <param name="oStream"></param>
        /// <param name="outPath"></param>
        /// <param name="newWidth"></param>
        /// <param name="newHeight"></param>
        /// <param name="flag"></param>
        public static void SaveImg(Stream oStream, string outPath, int? newWidth, int? newHeight, long flag)
        {
            // Unlike the upload path, this re-encodes the decoded pixels with no orientation
            // correction or resizing, and flag is passed straight through as the encoder quality.
            try
            {
                string ext = System.IO.Path.GetExtension(outPath).ToLower();
                // The format comes from the output path's extension. An unsupported extension
                // throws before the input stream is read.
                var format = ext switch
                {
                    ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg,
                    ".png" => SKEncodedImageFormat.Png,
                    ".webp" => SKEncodedImageFormat.Webp,
                    _ => throw new NotSupportedException("不支援的圖片副檔名：" + ext)
                };

                using var codec = CreateCodec(oStream);
                using var raw = SKBitmap.Decode(codec);
                if (raw == null) throw new InvalidDataException("圖片解碼失敗");

                SaveBitmap(raw, outPath, format, (int)flag);
            }
            catch (Exception ex)
            {
                ZendeVio.Core.Su.Debug.AppendLog(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Reads the input stream to its end. A stream that Skia cannot identify raises
        /// InvalidDataException rather than returning null.
        /// </summary>
        static SKCodec CreateCodec(Stream oStream)
        {
            // 上傳的 Stream 不一定支援 Seek，先整個讀進記憶體，再用 SKMemoryStream 建立 codec。
            using var ms = new MemoryStream();
            oStream.CopyTo(ms);
            var codec = SKCodec.Create(new SKMemoryStream(ms.ToArray()));
            if (codec == null) throw new InvalidDataException("無法辨識的圖片格式");
            return codec;
        }

        /// <summary>
        /// Returns a new bitmap that the caller must dispose. The four origins that start with Left
        /// or Right are quarter turns or transpositions, so width and height swap: a 3000x4000
        /// source with RightTop yields a 4000x3000 bitmap.
        /// </summary>
        static SKBitmap ApplyOrigin(SKBitmap src, SKEncodedOrigin origin)
        {
            int w = src.Width, h = src.Height;
            bool swap = origin is SKEncodedOrigin.LeftBottom or SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom;
            int dstW = swap ? h : w, dstH = swap ? w : h;

            // Each matrix maps source pixel (x, y) into the destination. For RightTop, x' = -y +
            // dstW and y' = x, so with dstW 4000 the source origin lands at (4000, 0), a quarter
            // turn clockwise. Any other origin, including TopLeft, uses the identity and only
            // copies the pixels.
            var matrix = origin switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, dstW, 0, 1, 0, 0, 0, 1),
                SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, dstW, 0, -1, dstH, 0, 0, 1),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, dstH, 0, 0, 1),
                SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightTop => new SKMatrix(0, -1, dstW, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, dstW, -1, 0, dstH, 0, 0, 1),
                SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, dstH, 0, 0, 1),
                _ => SKMatrix.Identity
            };

            var second = new SKBitmap(new SKImageInfo(dstW, dstH, src.ColorType, src.AlphaType));
            using var canvas = new SKCanvas(second);
            // Starting from transparent gives every destination pixel a known value before the
            // source is drawn.
            canvas.Clear(SKColors.Transparent);
            canvas.SetMatrix(matrix);
            canvas.DrawBitmap(src, 0, 0);

            return second;
        }

        /// <summary>
        /// The image is fully encoded in memory before File.Create runs, so a failed encode throws
        /// without creating or truncating the target file. An existing file at outPath is
        /// overwritten.
        /// </summary>
        static void SaveBitmap(SKBitmap bitmap, string outPath, SKEncodedImageFormat format, int quality)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(format, quality);
            if (data == null) throw new InvalidOperationException("圖片編碼失敗：" + format.ToString());
            using var fs = File.Create(outPath);
            data.SaveTo(fs);
        }

        #endregion

        #region 上傳檔案

        /// <summary>
        /// 上傳檔案，如excel, pdf等
        /// </summary>
        /// <returns></returns>
        public static async Task<object> _UploadFile(HttpRequest request, string _uploadDirectory)
        {
            var t = DateTime.Now;
            string folder = t.ToString("yyyyMMdd");
            Directory.CreateDirectory(_uploadDirectory + "/" + folder);

            IFormFile file = request.Form.Files[0];
            string ext = System.IO.Path.GetExtension(file.FileName);
            string fileFileExts = ",.pdf,.doc,.docx,.xls,.xlsx,.csv,.zip,";
            // The check lowercases the extension, but the saved name keeps the uploaded casing:
            // "Report.PDF" passes and is stored with .PDF.
            if (!fileFileExts.Contains("," + ext.ToLower() + ","))
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
            }

            string filename = t.ToString("yyyyMMddHHmmssfff") + CryptographicHelper.GetSpecificLengthRandomString(5, true);
            string outPath = $"{_uploadDirectory}/{folder}/{filename + ext}";
            using Stream fileStream = new FileStream(outPath, FileMode.Create);
            // The bytes are copied without changes, and the file stream is disposed when the
            // method returns.
            await file.CopyToAsync(fileStream);
            return $"/upload/{folder}/{filename + ext}";
        }

        #endregion
    }
}
