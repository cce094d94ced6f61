/*
 * Provides the shared base for admin page controllers. Init loads a content template inside a
 * master template through the inherited three-argument Init. It then fills the {tf} placeholder in
 * the header, final script and master with a timestamp, and blanks {loginUserName} in the master.
 * The action hooks write start and end entries to the one-day "Base" log around the inherited
 * filter handling.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Velvevio;

namespace ZendeVio.Admin.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class BaseController : TemplateController
    {
        /// <summary>
        /// Init falls back to this name when it is given a null or empty master name. Because it is
        /// static, changing it affects every controller.
        /// </summary>
        public static string DefaultMasterFileName { get; set; } = "Master.html";
        public bool IsLogin = false;

        protected void AddBaseLog(string msg, int removeFilesBeforeDays = 3, bool isThrowExctption = false, string? directory = null)
        {
            WU.AddOneDayLog("Base", msg, removeFilesBeforeDays, isThrowExctption, directory);
        }


        public BaseController() : base()
        {
        }

        protected void Init(string ContentFileName, string MasterFileName = "Master.html")
        {
            if (string.IsNullOrEmpty(MasterFileName))
            {
                MasterFileName = DefaultMasterFileName;
            }

            this.Init(ContentFileName, MasterFileName, "");

            if (this.otHeader != null)
            {
                // Each replacement reads DateTime.Now on its own, so the header, script and master
                // can get slightly different stamps.
                this.otHeader.ReplaceString("{tf}", DateTime.Now.ToString("yyMMddhhmmssfff"));
            }

            if (this.otFinalScript != null)
            {
                this.otFinalScript.ReplaceString("{tf}", DateTime.Now.ToString("yyMMddhhmmssfff"));
            }

            if (this.otMaster != null)
            {
                // The user name placeholder is always cleared to an empty string here, whether or
                // not anyone is signed in.
                this.otMaster.ReplaceString("{loginUserName}", "");
                this.otMaster.ReplaceString("{tf}", DateTime.Now.ToString("yyMMddhhmmssfff"));
            }

        }
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            AddBaseLog("BaseController OnActionExecuting Start");
            base.OnActionExecuting(context);

            AddBaseLog("BaseController OnActionExecuting End");
        }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            AddBaseLog("BaseController OnActionExecuted Start");
            base.OnActionExecuted(filterContext);
            AddBaseLog("BaseController OnActionExecuted End");
        }
    }
}
