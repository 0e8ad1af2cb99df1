/*
 * Supplies settings that the logon page needs. Index sends the browser to the classic logon page.
 * LogonPageInfo returns the Google client id and the Azure sign-in flag as JSON. GetCulture
 * returns the configured culture as plain text, or the English culture code when none is set.
 */
using MqCenCore;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;
using ServiceCensusCore.ResponseEntities;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using MqUtilsNET;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers {
    public class AppController : Controller {
        public RedirectResult Index() {
            return Redirect("/connect/logon.asp");
        }
        [HttpGet]
        public ActionResult LogonPageInfo() {            
            LogonPageResponse logonPageResponse = new LogonPageResponse();
            try {
                logonPageResponse.GoogleClientID = GlobalVariables.Get("GoogleClientID");
                int flag = (GlobalVariables.GetL(ConfigurationItemManager.Setting.MSAzureAuthEnabled.ToString()));
                logonPageResponse.MSAzureAuthEnabled = flag.ToString();
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            // If reading either setting throws, the error is only logged and the response is still
            // returned, carrying whatever fields were filled before the failure.
            return Json(logonPageResponse, JsonRequestBehavior.AllowGet);
        }
        [HttpGet]
        public ActionResult GetCulture() {
            string culture = GlobalVariables.Get(ConfigurationItemManager.Setting.LocalizationCulture.ToString());
            if (string.IsNullOrEmpty(culture))
                culture = Localization.GetCultureCode(LocalizedLanguage.English);
            return Content(culture);
        }
    }
}
