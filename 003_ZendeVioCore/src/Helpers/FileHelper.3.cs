/*
 * Stores uploaded files under a dated subfolder of the upload directory and returns their public
 * path. _UploadImage checks the first form file's extension, then passes its stream to SaveImg,
 * which resizes the image and re-encodes it to a .png path. _UploadFile copies the first form file
 * unchanged after its own extension check. Both name files by the current time to the millisecond
 * plus five random characters, and both return a path under /upload/ rather than the disk path.
 */
using ZendeVio.Core.Models;
using ZendeVio.Core.Su;
using ZendeVio.Core.Enums;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Core.Middlewares;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace ZendeVio.Core.Helpers
{
	public class FileHelper
	{
		public static object _UploadImage(int? width, int? height, int ratio, HttpRequest request, string _uploadDirectory)
		{
			var now = DateTime.Now;
			var folder = now.ToString("yyyyMMdd");

			Directory.CreateDirectory(_uploadDirectory + "/" + folder);

			// Files[0] takes only the first uploaded file, and an empty form throws here.
			var file = request.Form.Files[0];
			string ext = Path.GetExtension(file.FileName);
			var oStream = file.OpenReadStream();
			// Commas around both the list and the extension make this a whole-token match, so
			// ".jp" does not match ".jpg". The check ignores case.
			if (!(",.jpg,.jpeg,.png,.webp,.gif,").Contains("," + ext.ToLower() + ","))
			{
				Debug.AppendLog("ImageFileExts.Contains: (" + ext.ToLower() + "): " + (",.jpg,.jpeg,.png,.webp,.gif,").Contains("," + ext.ToLower() + ",").ToString(), true);
				throw new Middlewares.CustomException<Enums.ApiStatus>(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.Exception);
			}
			// The output is named .png whatever the input; ImageSharp picks the encoder in Save
			// from this extension.
			ext = ".png";
			string filename = now.ToString("yyyyMMddHHmmssfff") + CryptographicHelper.GetSpecificLengthRandomString(5, true);
			var fileName = $"{_uploadDirectory}/{folder}/{filename}{ext}";

			SaveImg(oStream, fileName, width, height, ratio);

			return $"/upload/{folder}/{filename}{ext}";
		}
		/// <summary>
		/// The aspect ratio is kept. With both bounds, landscape images take newWidth and portrait
		/// or square ones take newHeight, so the other side may exceed its bound: 1200x800 with 600
		/// and 600 becomes 600x400. Sizes are floored, and the resize is skipped when they are
		/// unchanged.
		/// </summary>
		public static void SaveImg(Stream oStream, string outPath, int? newWidth, int? newHeight, long flag)
		{
			try
			{
				using (Image image = Image.Load(oStream))
				{
					int width = image.Width;
					int height = image.Height;

					if (newWidth != null && newHeight != null)
					{
						if (width > height)
						{
							height = (int)Math.Floor((double)height * (double)newWidth.Value / width);
							width = newWidth.Value;
						}
						else
						{
							width = (int)Math.Floor((double)width * (double)newHeight.Value / height);
							height = newHeight.Value;
						}
					}
					else if (newWidth != null && newHeight == null)
					{
						height = (int)Math.Floor((double)height * (double)newWidth.Value / width);
						width = newWidth.Value;
					}
					else if (newWidth == null && newHeight != null)
					{
						width = (int)Math.Floor((double)width * (double)newHeight.Value / height);
						height = newHeight.Value;
					}
					if (width != image.Width || height != image.Height)
					{
						image.Mutate(x => x.Resize(width, height));
					}
					image.Save(outPath);
				}
			}
			catch (Exception ex)
			{
				Debug.AppendLog(ex.ToString(), true);
				throw;
			}
		}
		public static async Task<object> _UploadFile(HttpRequest request, string _uploadDirectory)
		{
			var now = DateTime.Now;
			var folder = now.ToString("yyyyMMdd");

			Directory.CreateDirectory(_uploadDirectory + "/" + folder);

			var file = request.Form.Files[0];
			string ext = Path.GetExtension(file.FileName);
			// Unlike the image check, this match is case-sensitive, so ".PDF" is rejected.
			if (!(",.pdf,.doc,.docx,.xls,.xlsx,.csv,.zip,").Contains("," + ext + ","))
			{
				throw new Middlewares.CustomException<Enums.ApiStatus>(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum.Exception);
			}

			string filename = now.ToString("yyyyMMddHHmmssfff") + CryptographicHelper.GetSpecificLengthRandomString(5, true);
			var fileName = $"{_uploadDirectory}/{folder}/{filename}{ext}";

			// FileMode.Create overwrites any file of the same name.
			using (Stream fileStream = new FileStream(fileName, FileMode.Create))
			{
				await file.CopyToAsync(fileStream);
			}

			return $"/upload/{folder}/{filename}{ext}";
		}
	}
}
