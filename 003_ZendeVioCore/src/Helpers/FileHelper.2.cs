/*
 * Accepts image and document uploads from an HTTP form and writes them into a per-day folder under
 * the given upload directory, returning a web path of the form /upload/{yyyyMMdd}/{name}{ext}. The
 * two image entry points differ only in the asJpg flag they pass to UploadImage. UploadImage
 * checks the extension, builds a timestamp-plus-suffix name and hands the stream to
 * SaveUploadedImg, which orients, shrinks and encodes the image. _UploadFile uses the same folder
 * and naming steps, but copies the bytes unchanged after its own extension check. SaveImg is a
 * separate resize-and-save that takes explicit target dimensions.
 */
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using ZendeVio.Core.Enums;

namespace ZendeVio.Core.Helpers;

public class FileHelper
{
    #region Image Upload

    /// <summary>
    /// Stores the upload as PNG; ratio still reaches SaveUploadedImg as its quality argument, but
    /// only the JPEG path reads it.
    /// </summary>
    public static object _UploadImage(int? width, int? height, int ratio, HttpRequest request,
        string _uploadDirectory)
    {
        return UploadImage(width, height, ratio, request, _uploadDirectory, false);
    }

    /// <summary>
    /// Stores the upload as JPEG, with ratio used as the encoder quality.
    /// </summary>
    public static object _UploadImageAsJpg(int? width, int? height, int ratio, HttpRequest request,
        string _uploadDirectory)
    {
        return UploadImage(width, height, ratio, request, _uploadDirectory, true);
    }

    private static object UploadImage(int? width, int? height, int ratio, HttpRequest request,
        string _uploadDirectory, bool asJpg)
    {
        // One timestamp gives both the day folder and the file name prefix, so a file's name and
        // its folder always carry the same date.
        var date = DateTime.Now;
        var folder = date.ToString("yyyyMMdd");

        // This runs before the extension check, so a rejected upload still leaves the day folder
        // behind.
        System.IO.Directory.CreateDirectory(_uploadDirectory + "/" + folder);
        // Only the first form file is read; any further files are ignored.
        var oFile = request.Form.Files[0];
        var extension = System.IO.Path.GetExtension(oFile.FileName);
        var oStream = oFile.OpenReadStream();

        // Wrapping both the list and the candidate in commas makes this an exact token match:
        // ".jpg" matches but ".jp" does not, and a name with no extension gives ",," which never
        // matches.
        var imageFileExts = ",.jpg,.jpeg,.png,.webp,.gif,";
        if (!imageFileExts.Contains("," + extension.ToLower() + ","))
        {
            Velvevio.Debug.AppendLog($"ImageFileExts.Contains: ({extension.ToLower()}): {imageFileExts.Contains("," + extension.ToLower() + ",")}");
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
        }

        // The uploaded extension is dropped; the stored file takes the extension of the format it
        // is re-encoded to.
        extension = asJpg ? ".jpg" : ".png";
        // The name is the time down to milliseconds followed by the string
        // GetSpecificLengthRandomString returns for length 5.
        var filename = date.ToString("yyyyMMddHHmmssfff") +
                       CryptographicHelper.GetSpecificLengthRandomString(5);
        var outPath = $"{_uploadDirectory}/{folder}/{filename}{extension}";

        SaveUploadedImg(oStream, outPath, width, height, ratio, asJpg);
        // The returned path always starts with /upload/ and does not include _uploadDirectory.
        return $"/upload/{folder}/{filename}{extension}";
    }

    private static void SaveUploadedImg(Stream oStream, string outPath, int? maxWidth, int? maxHeight, int quality,
        bool asJpg)
    {
        try
        {
            using var image = Image.Load(oStream);
            // Missing limits default to 2000 pixels each, so a 5000x1000 image with no limits ends
            // up 2000x400.
            var maxSize = new SixLabors.ImageSharp.Size(maxWidth ?? 2000, maxHeight ?? 2000);
            image.Mutate(a =>
            {
                // Orientation is applied before measuring, so the limits are checked against the
                // width and height as displayed.
                a.AutoOrient();
                var size = a.GetCurrentSize();
                // Only images that exceed a limit are resized, so smaller images are never
                // enlarged.
                if (size.Width > maxSize.Width || size.Height > maxSize.Height)
                {
                    a.Resize(new ResizeOptions
                    {
                        Size = maxSize,
                        Mode = ResizeMode.Max //Resize image to fit the specified width and height constraints, while maintaing the aspect ratio.
                    });
                }
            });
            if (asJpg)
            {
                // JPEG has no alpha channel, so transparent areas are filled with white before
                // encoding.
                image.Mutate(a => a.BackgroundColor(Color.White));
                image.SaveAsJpeg(outPath, new JpegEncoder() { Quality = quality });
            }
            else
            {
                image.SaveAsPng(outPath);
            }
        }
        catch (Exception ex)
        {
            // The error is logged and then rethrown unchanged, so callers still receive the
            // original exception.
            Velvevio.Debug.AppendLog(ex.ToString());
            throw;
        }
    }

    public static void SaveImg(Stream oStream, string outPath, int? newWidth, int? newHeight, long flag)
    {
        try
        {
            using var image = Image.Load(oStream);
            var Width = image.Width; //original width
            var Height = image.Height; //original height
            // When both sizes are given, only one is honoured: landscape images take newWidth,
            // while portrait and square images take newHeight, and the other side keeps the aspect
            // ratio, rounded down. For example, 4000x3000 with 800 and 600 gives 800x600, and
            // 1000x2000 with 300 and 400 gives 200x400.
            if (newWidth != null && newHeight != null)
            {
                if (Width > Height)
                {
                    Height = (int)Math.Floor(Height * newWidth.Value / (double)Width);
                    Width = newWidth.Value;
                }
                else
                {
                    Width = (int)Math.Floor(Width * newHeight.Value / (double)Height);
                    Height = newHeight.Value;
                }
            }
            else if (newWidth != null)
            {
                Height = (int)Math.Floor(Height * newWidth.Value / (double)Width);
                Width = newWidth.Value;
            }
            else if (newHeight != null)
            {
                Width = (int)Math.Floor(Width * newHeight.Value / (double)Height);
                Height = newHeight.Value;
            }

            // With no size change the image is saved without resampling; ImageSharp picks the
            // output format from outPath's extension.
            if (Width != image.Width || Height != image.Height)
                image.Mutate(a => a.Resize(Width, Height));
            image.Save(outPath);
        }
        catch (Exception ex)
        {
            Velvevio.Debug.AppendLog(ex.ToString());
            throw;
        }
    }

    #endregion

    #region Other File Upload

    public static async Task<object> _UploadFile(HttpRequest request, string _uploadDirectory)
    {
        var date = DateTime.Now;
        var folder = date.ToString("yyyyMMdd");

        System.IO.Directory.CreateDirectory(_uploadDirectory + "/" + folder);
        var oFile = request.Form.Files[0];
        string extension = System.IO.Path.GetExtension(oFile.FileName);

        // Uses the same comma-delimited exact match as the image path; the stored extension keeps
        // its uploaded case, because only the comparison is lowercased.
        var imageFileExts = ",.pdf,.doc,.docx,.xls,.xlsx,.csv,.zip,";
        if (!imageFileExts.Contains("," + extension.ToLower() + ","))
        {
            throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.Exception);
        }

        String filename = date.ToString("yyyyMMddHHmmssfff") +
                          CryptographicHelper.GetSpecificLengthRandomString(5);

        string outPath = $"{_uploadDirectory}/{folder}/{filename}{extension}";
        // FileMode.Create overwrites any file already at that path.
        using (var fileStream = new FileStream(outPath, FileMode.Create))
        {
            await oFile.CopyToAsync(fileStream);
        }

        return $"/upload/{folder}/{filename}{extension}";
    }

    #endregion
}
