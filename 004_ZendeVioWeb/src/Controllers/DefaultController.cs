/*
 * Serves the site's pages and front-end files from the URL alone. Routes with one, two or three
 * segments map to an HTML template under the template root, which is rendered through
 * BaseController.Init, with names starting with "@" using the print master. On the one- and
 * two-segment routes, a last segment containing a dot is treated as a file and returned directly
 * by CheckFile, which searches fixed roots. Every lookup goes through FileExistsUnder or
 * IsUnderRoot, so a resolved path has to stay inside its root. The "storeref" folder is special:
 * it stores a referrer cookie and shows the home page.
 */
using ZendeVio.Core.Constants;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using ZendeVio.Web.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace ZendeVio.Web.Controllers
{
    public class DefaultController : BaseController
    {
        protected readonly IWebHostEnvironment _env;

        /// <summary>
        /// Compared with the lower-cased extension, so "LOGO.PNG" is accepted as ".png".
        /// </summary>
        private readonly List<string> AllowFileExts = new List<string>() {
            ".js"
            ,".css"
            ,".ico"
            ,".png"
            ,".jpg"
        };

        public DefaultController(IWebHostEnvironment env
          
            , ISysConfigService sysConfigService)
            : base(sysConfigService)
        {
            _env = env;
        
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
        }

        /// <summary>
        /// 首頁
        /// </summary>        
        [HttpGet, Route("")]
        public async Task<IActionResult> Home()
        {
            await Init("index.html");
            return new ContentResult();
        }

        [Route("{file}")]
        public async Task<IActionResult> Html([FromRoute] string file)
        {

            // An empty prefix looks at the top of each root; a null result means the segment is a
            // page name.
            var ar = CheckFile("", file);
            if (ar != null)
            {
                return ar;
            }
            // For example, "/about" requires TemplateRoot\about.html; if that file is missing, a
            // NotFound CustomException is thrown.
            if (!FileExistsUnder(Velvevio.Template.TemplateRoot, Velvevio.Template.TemplateRoot + "\\" + file + ".html"))
            {
                throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotFound);
            }
            await Init(file + ".html");
            return new ContentResult();
        }


        [Route("{dir}/{file}")]
        public async Task<IActionResult> Html([FromRoute] string dir, [FromRoute] string file)
        {
            // The folder is joined with a trailing backslash, e.g. "css\" + "site.css".
            var ar = CheckFile(dir + "\\", file);
            if (ar != null)
            {
                return ar;
            }

            // For "/storeref/ABC123" the cookie receives "ABC123" and the home page renders; a
            // code containing a dot would already have been handled as a file by CheckFile.
            if (dir == "storeref")
            {
                Velvevio.WU.AddCookie(ClaimHelper._cookie_ReferrerCode, file);

                await Init("index.html");
            }
            else
            {
                if (!FileExistsUnder(Velvevio.Template.TemplateRoot, $"{Velvevio.Template.TemplateRoot}\\{dir}\\{file}.html"))
                {
                    throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.NotFound);
                }

                // A leading "@", as in "/report/@invoice", selects MasterPrint.html instead of the
                // normal master.
                if (file.StartsWith("@"))
                {
                    await Init(dir + "\\" + file + ".html", "MasterPrint.html");
                }
                else
                {
                    await Init(dir + "\\" + file + ".html");
                }
            }

            return new ContentResult();
        }
        [Route("{dir}/{file}/{parameter}")]
        public async Task<IActionResult> Html([FromRoute] string dir, [FromRoute] string file, [FromRoute] string parameter)
        {
            // Upload paths and missing templates return a not-found result here instead of the
            // 404 the shorter routes throw.
            if (dir == "Upload")
            {
                return new NotFoundResult();
            }
            // CheckFile is not called on this route, so a dotted last segment is looked up as a
            // template name.
            if (!FileExistsUnder(Velvevio.Template.TemplateRoot, $"{Velvevio.Template.TemplateRoot}\\{dir}\\{file}.html"))
            {
                return new NotFoundResult();
            }

            if (file.StartsWith("@"))
            {
                await Init(dir + "\\" + file + ".html", "MasterPrint.html");
            }
            else
            {
                await Init(dir + "\\" + file + ".html");
            }
            return new ContentResult();
        }

        /// <summary>
        /// Returns null for names without a dot, and also when no matching file is found; throws
        /// for extensions outside the allowed list; otherwise returns the file's contents.
        /// </summary>
        private IActionResult CheckFile(string path, string file)
        {

            if (file.Contains('.'))
            {
                // The callers join folders with '\'; this machine's separator is used instead.
                path = Velvevio.Template.ToLocalPath(path);
                var absFileName = Velvevio.Template.FrontEndAssetsFileRoot + path + file;
                var ext = System.IO.Path.GetExtension(file).ToLower();

                // A name like "notes.txt" throws with the Exception status rather than falling
                // through to the page lookup.
                if (!AllowFileExts.Any(x => x == ext))
                {
                    throw new CustomException<Core.Enums.ApiStatus>(Core.Enums.ApiStatus.ApiStatusEnum.Exception);
                }

                // Script files search only the assets root and then the template root, where only
                // the root check is made, and never the data root.
                if (ext == ".js")
                {
                    absFileName = Velvevio.Template.FrontEndAssetsFileRoot + path + file;
                    if (!FileExistsUnder(Velvevio.Template.FrontEndAssetsFileRoot, absFileName))
                    {
                        absFileName = Velvevio.Template.TemplateRoot + path + file;
                        if (!IsUnderRoot(Velvevio.Template.TemplateRoot, absFileName))
                        {
                            return null;
                        }
                    }
                }
                else if (!FileExistsUnder(Velvevio.Template.FrontEndAssetsFileRoot, absFileName))
                {
                    absFileName = Velvevio.Template.TemplateRoot + path + file;
                    if (!FileExistsUnder(Velvevio.Template.TemplateRoot, absFileName))
                    {
                        absFileName = Velvevio.WU.DataRoot + path + file;
                        if (!FileExistsUnder(Velvevio.WU.DataRoot, absFileName))
                        {
                            return null;
                        }
                    }
                }


                // Any extension without a listed type is served as text/html.
                var contentType = ext switch
                {
                    ".js" => "application/x-javascript",
                    ".css" => "text/css",
                    ".ico" => "image/x-icon",
                    ".png" => "image/png",
                    ".jpeg" => "image/jpeg",
                    ".jpg" => "image/jpeg",

                    _ => "text/html"
                };

                // Images are returned as raw bytes; the other types are read as text.
                if (contentType.StartsWith("image/"))
                {
                    return new FileContentResult(System.IO.File.ReadAllBytes(absFileName), contentType);
                }

                return new ContentResult
                {
                    ContentType = contentType,
                    Content = System.IO.File.ReadAllText(absFileName)
                };

            }
            return null;
        }

        /// <summary>
        /// Adding a separator to the root stops "C:\web" from matching "C:\website\x", and an empty
        /// root counts as the current directory. GetFullPath collapses "..", so "css\..\..\secret"
        /// resolves outside the root and is rejected.
        /// </summary>
        private static bool IsUnderRoot(string root, string absFileName)
        {
            var rootFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root)
                .TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            var full = System.IO.Path.GetFullPath(Velvevio.Template.ToLocalPath(absFileName));
            // Case is ignored, which fits Windows paths.
            return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The root check runs first, so no file outside the root is ever probed for existence.
        /// </summary>
        private static bool FileExistsUnder(string root, string absFileName)
        {
            return IsUnderRoot(root, absFileName) && System.IO.File.Exists(Velvevio.Template.ToLocalPath(absFileName));
        }
    }
}
