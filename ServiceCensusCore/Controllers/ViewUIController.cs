/*
 * Redirects the browser to the localization resource script for the named view under /connect. The
 * language comes from the DefaultLang global setting, with its edition removed by
 * Localization.RemoveEdition.
 */
namespace ServiceCensusCore.Controllers
{
    using System;
    using System.Web.Mvc;
    using MqCenCore;
    using MqUtilsNET;

    public class ViewUIController: Controller
    {
        [HttpGet]
        public ActionResult GetResources(string view)
        {
            try
            {
                MqEventLog.LogInformation("ViewUIController.GetResources, View:" + view, MqEventLog.EventLogLevel.Medium);
                // Read the language from the Global variables
                string lng = GlobalVariables.Get(ConfigurationItemManager.Setting.DefaultLang.ToString());
                lng = Localization.RemoveEdition(lng);
                return Redirect(URI.Combine("/connect", view, "localization", lng, "Resourcesv." + lng + ".js"));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // On failure it returns empty content instead of a redirect.
                return Content(""); 
            }
        }
    }
   
}
