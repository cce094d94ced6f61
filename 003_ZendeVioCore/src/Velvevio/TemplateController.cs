using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Velvevio {
    /// <summary>
    /// Base of the HTML page controllers. Init loads a content template into a master layout;
    /// the action then returns an empty ContentResult and the page is written in its place.
    /// The master holds {Content}, {Header} and {FinalScript}; the content file may hold the
    /// blocks &lt;!--Header--&gt;...&lt;!--/Header--&gt; and &lt;!--FinalScript--&gt;...&lt;!--/FinalScript--&gt;,
    /// which go to otHeader and otFinalScript, and the rest goes to {Content}.
    /// </summary>
    public class TemplateController : Controller {
        protected ZendeVio.Core.Su.Template otMaster;
        protected ZendeVio.Core.Su.Template otHeader;
        protected ZendeVio.Core.Su.Template otFinalScript;

        /// <summary>
        /// File names are relative to templateRoot, or Template.TemplateRoot when it is empty. An
        /// empty ContentFileName renders the master alone.
        /// </summary>
        protected void Init(string ContentFileName, string MasterFileName, string templateRoot) {
            var root = string.IsNullOrEmpty(templateRoot) ? Template.TemplateRoot : templateRoot;
            var content = string.IsNullOrEmpty(ContentFileName) ? "" : ReadTemplate(root, ContentFileName);
            otHeader = new ZendeVio.Core.Su.Template(TakeBlock(ref content, "Header"));
            otFinalScript = new ZendeVio.Core.Su.Template(TakeBlock(ref content, "FinalScript"));
            otMaster = new ZendeVio.Core.Su.Template(ReadTemplate(root, MasterFileName).Replace("{Content}", content));
        }

        private static string ReadTemplate(string root, string fileName) {
            var path = ZendeVio.Core.Su.Template.ToLocalPath(root + "\\" + fileName);
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
        }

        private static string TakeBlock(ref string text, string name) {
            var re = ZendeVio.Core.Su.Template.BlockRegex(name);
            var m = re.Match(text);
            if (!m.Success) {
                return "";
            }
            text = re.Replace(text, "", 1);
            return m.Groups[1].Value;
        }

        public override void OnActionExecuted(ActionExecutedContext context) {
            // Only the empty ContentResult the page actions return is replaced by the page.
            if (otMaster != null && context.Result is ContentResult result && result.Content == null) {
                context.Result = new ContentResult {
                    ContentType = "text/html; charset=utf-8",
                    Content = otMaster.ResultAfterBuildAll
                        .Replace("{Header}", otHeader?.ResultAfterBuildAll ?? "")
                        .Replace("{FinalScript}", otFinalScript?.ResultAfterBuildAll ?? "")
                };
            }
            base.OnActionExecuted(context);
        }
    }
}
