using ZendeVio.Core.Constants;
using ZendeVio.Core.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Velvevio;
using System.Threading.Tasks;

namespace ZendeVio.Web.Controllers
{
    /// <summary>
    /// Hidden from the API explorer, so these actions and those of derived controllers stay out of
    /// Swagger.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class BaseController : TemplateController
    {
        private readonly ISysConfigService _sysConfigService;
        /// <summary>
        /// Every message goes under the "Base" name, and the defaults are passed through unchanged
        /// to WU.AddOneDayLog.
        /// </summary>
        protected void AddBaseLog(string msg, int removeFilesBeforeDays = 3, bool isThrowExctption = false, string directory = null)
        {
            WU.AddOneDayLog("Base", msg, removeFilesBeforeDays, isThrowExctption, directory);
        }
        /// <summary>
        /// Used only when a caller passes null or an empty master name, because Init's own default
        /// is "master.html".
        /// </summary>
        public static string DefaultMasterFileName { get; set; } = "Master.html";


        public BaseController(ISysConfigService sysConfigService)
        {
            _sysConfigService = sysConfigService;
        }

        //實作Layout
        protected async Task Init(string ContentFileName, string MasterFileName = "master.html")
        {

            if (string.IsNullOrEmpty(MasterFileName)) MasterFileName = DefaultMasterFileName;
            // Calls the inherited three-argument overload, which does the actual loading; the null
            // checks below cover a missing script or master.
            Init(ContentFileName, MasterFileName, "");
            if (otFinalScript != null)
            {
                // The format is two-digit year through milliseconds, so each render stamps a
                // different value wherever {tf} appears.
                otFinalScript.ReplaceString("{tf}", System.DateTime.Now.ToString("yyMMddhhmmssfff"));
            }
            if (otMaster != null)
            {
                otMaster.ReplaceString("{tf}", System.DateTime.Now.ToString("yyMMddhhmmssfff"));

                //聯絡我們( 地址 )
                string contactConfig_Add_Pre = await _sysConfigService.GetContactUsConfig_Address();

                if (contactConfig_Add_Pre.Length > 0)
                {
                    otMaster.ReplaceString("{聯絡我們地址}", contactConfig_Add_Pre);
                }
                else
                {
                    otMaster.RemoveBlock("FooterAddress", false);
                }
                //聯絡我們( 信箱 )
                string contactConfig_Email_Pre = await _sysConfigService.GetContactUsConfig_Email();

                if (contactConfig_Email_Pre.Length > 0)
                {
                    otMaster.ReplaceString("{聯絡我們信箱}", contactConfig_Email_Pre);
                }
                else
                {
                    otMaster.RemoveBlock("FooterEmail", false);
                }
                //聯絡我們( 電話 )
                string contactConfig_Phone_Pre = await _sysConfigService.GetContactUsConfig_Phone();

                if (contactConfig_Phone_Pre.Length > 0)
                {
                    otMaster.ReplaceString("{聯絡我們電話}", contactConfig_Phone_Pre);
                }
                else
                {
                    otMaster.RemoveBlock("FooterPhone", false);
                }
                //聯絡我們( 傳真 )
                string contactConfig_Fax_Pre = await _sysConfigService.GetContactUsConfig_Fax();

                if (contactConfig_Fax_Pre.Length > 0)
                {
                    otMaster.ReplaceString("{聯絡我們傳真}", contactConfig_Fax_Pre);
                }
                else
                {
                    otMaster.RemoveBlock("FooterFax", false);
                }
                //copyright
                string copyright_Pre = await _sysConfigService.GetCopyright();
                if (copyright_Pre.Length > 0)
                {
                    otMaster.ReplaceString("{copyright}", copyright_Pre);
                }
                else
                {
                    otMaster.RemoveBlock("FooterCopyright", false);
                }
                //網頁標題
                string title = await _sysConfigService.GetHeadTitle();
                // The title is always substituted, even when empty, so {headTitle} never reaches
                // the page.
                otMaster.ReplaceString("{headTitle}", title);
            }

        }
        /// <summary>
        /// Each hook logs before and after the base call, so every action on a derived controller
        /// writes four Base log lines.
        /// </summary>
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
