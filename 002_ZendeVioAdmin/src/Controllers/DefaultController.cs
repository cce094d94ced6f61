/*
 * Serves the admin site's pages and static assets from the URL path. The parameter routes first
 * reject segments that are not plain file names; CheckFile then treats names containing a dot as
 * assets and searches the asset, template and data roots. When it returns null, the path is mapped
 * to an .html template under TemplateRoot and passed with a layout file name to the inherited
 * Init. A leading "_" or "@" on the last segment picks the iframe or print layout, and actions
 * otherwise return an empty ContentResult or a not-found result.
 */
using ZendeVio.Admin.Filters;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ZendeVio.Admin.Controllers
{
    public class DefaultController : BaseController
    {
        protected readonly IWebHostEnvironment _env;
        /// <summary>
        /// CheckFile serves only these extensions; any other file it finds raises a NotFound
        /// CustomException instead of being returned.
        /// </summary>
        List<string> AllowFileExts = new List<string>() { ".js", ".css", ".ico", ".png", ".jpg" };
        public DefaultController(IWebHostEnvironment env)
        {
            _env = env;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
        }

        /// <summary>
        /// 首 页
        /// </summary>
        [Route("")]
        [HttpGet]
        [AdminAuthorizeFilter]
        public IActionResult Home()
        {
            // Init gets the page and the layout file names; the action itself returns an empty
            // ContentResult.
            Init("index.html", "Master.html");
            return new ContentResult();
        }

        /// <summary>
        /// 登 入
        /// </summary>
        [Route("login")]
        [HttpGet]
        [AdminAuthorizeFilter(Auth.Code.NotLogin)]
        public IActionResult Login()
        {
            Init("", "login.html");

            return new ContentResult();
        }

        /// <summary>
        /// The literal routes "" and "login" rank above this parameter route. For example, /orders
        /// passes orders.html to Init with Master.html, and /app.css is answered by CheckFile.
        /// </summary>
        [Route("{file}")]
        [AdminAuthorizeFilter]
        public IActionResult Html([FromRoute] string file)
        {
            // IsPlainName keeps the segment a single name, so the joined path cannot add folders
            // or step up with "..".
            if (!IsPlainName(file))
                return new NotFoundResult();

            var chkFile = CheckFile("", file);
            if (chkFile != null)
            {
                return chkFile;
            }

            var path = Velvevio.Template.ToLocalPath(Velvevio.Template.TemplateRoot + @"\" + file + ".html");
            if (!System.IO.File.Exists(path))
            {
                // A missing template is only logged, and the request still gets the empty
                // ContentResult.
                Velvevio.Debug.AppendLog("## Admin ## A.Not Exists: " + Velvevio.Template.TemplateRoot + @"\" + file + ".html", true);
            }
            else
            {
                Init("", file + ".html");
            }

            return new ContentResult();
        }

        [Route("{dir}/{file}")]
        [AdminAuthorizeFilter]
        public IActionResult Html([FromRoute] string dir, [FromRoute] string file)
        {
            if (!IsPlainName(dir) || !IsPlainName(file))
                return new NotFoundResult();

            // The folder is joined with a backslash, so /js/app.js looks for js\app.js under each
            // root.
            var chkFile = CheckFile(dir + @"\", file);
            if (chkFile != null)
            {
                return chkFile;
            }

            var path = Velvevio.Template.ToLocalPath($@"{Velvevio.Template.TemplateRoot}\{dir}\{file}.html");
            if (!System.IO.File.Exists(path))
            {
                Velvevio.Debug.AppendLog($@"## Admin ## B.Not Exists: " + $@"{Velvevio.Template.TemplateRoot}\{dir}\{file}.html", true);
            }
            else
            {
                // The prefix picks the layout, e.g. /order/_edit uses MasterIframe.html,
                // /order/@slip uses MasterPrint.html, and /order/list uses Master.html.
                if (file.StartsWith("_"))
                {
                    Init($@"{dir}\{file}.html", "MasterIframe.html");
                }
                else if (file.StartsWith("@"))
                {
                    Init($@"{dir}\{file}.html", "MasterPrint.html");
                }
                else
                {
                    Init($@"{dir}\{file}.html", "Master.html");
                }
            }

            return new ContentResult();
        }

        [Route("{dir}/{file}/{parameter}")]
        [AdminAuthorizeFilter]
        public IActionResult Html([FromRoute] string dir, [FromRoute] string file, [FromRoute] string parameter)
        {
            // Any three-segment path under Upload gets 404 before any asset or template lookup.
            if (dir == "Upload")
                return new NotFoundResult();

            if (!IsPlainName(dir) || !IsPlainName(file) || !IsPlainName(parameter))
                return new NotFoundResult();

            // Here the first two segments form the folder and the last is the file name, e.g.
            // /a/b/c.png looks for a\b\c.png.
            var chkFile = CheckFile(dir + @"\" + file + @"\", parameter);
            if (chkFile != null)
            {
                return chkFile;
            }

            var path = Velvevio.Template.ToLocalPath($@"{Velvevio.Template.TemplateRoot}\{dir}\{file}\{parameter}.html");
            if (!System.IO.File.Exists(path))
            {
                // Unlike the shorter routes, a missing template here returns a not-found result without logging.
                return new NotFoundResult();
            }

            if (parameter.StartsWith("_"))
            {
                Init($@"{dir}\{file}\{parameter}.html", "MasterIframe.html");
            }
            else if (parameter.StartsWith("@"))
            {
                Init($@"{dir}\{file}\{parameter}.html", "MasterPrint.html");
            }
            else
            {
                Init($@"{dir}\{file}\{parameter}.html", "Master.html");
            }

            return new ContentResult();
        }

        /// <summary>
        /// For example, "orders" and "app.js" pass, while "", "..", "a/b", "a\b" and "c:" are
        /// rejected; invalid file name characters of the host are refused too.
        /// </summary>
        private static bool IsPlainName(string segment)
        {
            return !string.IsNullOrEmpty(segment)
                && segment != "."
                && segment != ".."
                && segment.IndexOfAny(new[] { '\\', '/', ':' }) < 0
                && segment.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Returns null when the name has no dot or no root holds the file, and the caller then
        /// goes on to template lookup; otherwise it returns the file's content with its MIME type.
        /// </summary>
        private IActionResult CheckFile(string path, string file)
        {
            //判斷檔案
            if (file.Contains('.'))
            {
                // The callers join folders with '\'; this machine's separator is used instead.
                path = Velvevio.Template.ToLocalPath(path);
                var filePath = Velvevio.Template.AdminAssetsFileRoot + path + file;
                var fileExt = Path.GetExtension(file).ToLower();

                // Scripts try the assets root, then the template root. Other files try the assets
                // root, the template root and DataRoot in that order.
                if (fileExt == ".js")
                {
                    filePath = Velvevio.Template.AdminAssetsFileRoot + path + file;
                    if (!System.IO.File.Exists(filePath))
                    {
                        filePath = Velvevio.Template.TemplateRoot + path + file;
                    }
                }
                else if (!System.IO.File.Exists(filePath))
                {
                    filePath = Velvevio.Template.TemplateRoot + path + file;
                    if (!System.IO.File.Exists(filePath))
                    {
                        filePath = Velvevio.WU.DataRoot + path + file;
                        if (!System.IO.File.Exists(filePath))
                        {
                            // The caller then looks for a template named after the whole name,
                            // e.g. missing.png becomes missing.png.html.
                            return null;//404
                        }
                    }
                }

                // The extension check runs only after a file is found, so a missing .txt returns
                // null while an existing one throws.
                bool allowThisExt = AllowFileExts.Any(x => x == fileExt);
                if (!allowThisExt)
                {
                    throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
                }

                var mimeType = "";
                switch (fileExt)
                {
                    case ".js":
                        mimeType = "application/x-javascript";
                        break;
                    case ".css":
                        mimeType = "text/css";
                        break;
                    case ".ico":
                        mimeType = "image/x-icon";
                        break;
                    case ".png":
                        mimeType = "image/png";
                        break;
                    case ".jpg":
                    case ".jpeg":
                        mimeType = "image/jpeg";
                        break;
                    default:
                        mimeType = "text/html";
                        break;
                }

                // Images go back as raw bytes because reading them as text would corrupt the
                // binary data; scripts and styles are sent as text with their content type.
                if (mimeType.StartsWith("image/"))
                {
                    return new FileContentResult(System.IO.File.ReadAllBytes(filePath), mimeType);
                }

                return new ContentResult()
                {
                    ContentType = mimeType,
                    Content = System.IO.File.ReadAllText(filePath)
                };
            }

            return null;
        }
    }
}
