/*
 * Runs the G Suite device actions. Each directory action gets the census session from
 * CenSessionFactory, builds a GSuiteClient and awaits OpenDirectoryService with the session and
 * this controller. It goes on only when the returned StandardResponse reports success; otherwise
 * that response and its Redirect page are handed back or followed. ChomeOSDevicesToXML imports
 * devices into the MDM project and then shows the IndexAsync view. UpdateDevicesOU and
 * DisableDevices change devices for AJAX callers, LogOn signs the requesting user in through
 * ExternalLogon, and Configure sets up authentication for the session.
 */
using MqCenCore;
using static MqCenCore.VNProject;
using MqCenCore.WebRequestEntity;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using MqUtilsNET;
using Google.Apis.Admin.Directory.directory_v1.Data;
using GSuiteAPI;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class GSuiteController : Controller
    {
        #region Constants
        const string ApplicationName = "BRAVOVIO";
        /// <summary>
        /// Query string key for simulation mode; when its value converts to true,
        /// ChomeOSDevicesToXML does no directory work and returns its default failure JSON.
        /// </summary>
        const string QRY_STR_SIMULATION_MODE = "sim";
        #endregion

        #region User mobile Device methods
        [HttpPost]
        public async Task<ActionResult> MobileDevicesToXML(string userName)
        {
            try
            {
                return Json(new { status = true, message = "Now you can close this window" }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion User mobile Device methods
        [HttpGet]
        /// <summary>
        /// Synchronizes Google Chome OS Devices into the MDM project.
        /// </summary>
        /// <returns></returns>
        public async Task<ActionResult> ChomeOSDevicesToXML() {
            // Starting result that is returned unchanged in simulation mode or when any later step
            // throws, because the catch only logs.
            ActionResult result = Json(new { status = false, redirect = false, message = "Problems synchronizing devices. See event log for more information." }, JsonRequestBehavior.AllowGet);
            try {
                MqEventLog.LogInformation("GSuite.ChomeOSDevicesToXML, Starting synchronization with GSuite.");
                MqCensusSessionCore census = CenSessionFactory.Get(Session);
                GSuiteClient gsuiteClient;
                StandardResponse response = new StandardResponse()
                {
                    Result = false,
                    Redirect = "/connect/GSuite/NotEnabled.htm",
                    Message = "Problems synchronizing devices. See event log for more information."
                };
                bool simulationMode = MqCenUtils.IfNullBoolean(Request.QueryString[QRY_STR_SIMULATION_MODE]);
                if (!simulationMode) {
                    gsuiteClient = new GSuiteClient();
                    // On failure the response returned here carries the page that the else branch
                    // below redirects to.
                    response = await gsuiteClient.OpenDirectoryService(census,this);
                    if (response.Result) {
                        // Devices go into the MDM project opened from the session, and the browser
                        // is then sent to this controller's IndexAsync view.
                        gsuiteClient.ImportDevices(census.OpenProject(ProjTemplate.MDM));
                        result = RedirectToAction("IndexAsync", "GSuite");
                    } else {
                        result = Redirect(response.Redirect);
                    }
                    gsuiteClient = null;
                }
                census = null;
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return result;
        }
        /// <summary>
        /// Redirects to the logon URL of the signed in user.
        /// </summary>
        /// <returns></returns>
        public RedirectResult LogOn()
        {
            string url = "";
            try
            {
                // The base logon URL is fetched first, so a failure in any later step still
                // redirects to it, just without a log id.
                url = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);
                MqEventLog.LogInformation("Redirect to:" + url);
                GSuiteAPI.GSuiteClient gsuiteClient = new GSuiteAPI.GSuiteClient();
                ExternalLogonInfo logonInfo = gsuiteClient.GetLogonInfo(Request);
                ExternalLogon loginObj = new ExternalLogon(Request);
                string logID;
                // SignIn hands out the log id through the out parameter, and on success the id is
                // appended to the URL as plain text with no separator added here. When SignIn
                // returns false, the id is ignored and the bare logon URL is used.
                if (loginObj.SignIn(logonInfo, out logID))
                {
                    url += logID;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return Redirect(url);
        }
        /// <summary>
        /// This is the main view that is open once a user has signed in.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token. This cancellation token is signaled when a user traverses away from
        /// the given action.
        /// </param>
        /// <returns>The view.</returns>
        [HttpGet]
        public ActionResult IndexAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Renders the page that ChomeOSDevicesToXML redirects to after a successful
                // import.
                return View();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #region Methods called from the UI   
        /// <summary>
        /// Updates an organazation unit to chromeOS devices. This method was built to be called from the javascript AJAX code.
        /// </summary>
        /// <param name="request">The Serial Nos of the chromeOS devices and the org unit name</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<StandardResponse> UpdateDevicesOU(RequestSetDevicesOU request)
        {
            // Returned as is if building the client or opening the service throws. Once
            // OpenDirectoryService returns, its response replaces this one, so if the update call
            // returns false, that open response is returned unchanged.
            StandardResponse response = new StandardResponse()
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm",
                Message = "Problems synchronizing devices. See event log for more information."
            };
            try {
                MqCensusSessionCore census = CenSessionFactory.Get(Session);
                GSuiteClient gsuiteClient = new GSuiteClient();
                response = await gsuiteClient.OpenDirectoryService(census,this);
                if (response.Result) {
                    MqEventLog.LogInformation("Directory Service opened, setting devices:" + request.Devices + " to OU:" + request.OU);
                    if (gsuiteClient.UpdateDevicesOU(request.Devices, request.OU)) {
                        response.Result = true;
                        response.Redirect = "";
                        response.Message = "OUs updated";
                    }
                }
                gsuiteClient = null;
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return response;
        }

        [HttpPost]
        public async Task<StandardResponse> DisableDevices(RequestSetDevicesOU request) {
            StandardResponse response = new StandardResponse()
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm",
                Message = "Problems synchronizing devices. See event log for more information."
            };
            try {
                // Only the first serial number in the request is handled. An empty Devices
                // collection makes this indexing throw, which the catch logs before returning the
                // default failure response. A null or empty first entry returns that response
                // without opening the directory.
                string serialNumber = request.Devices[0];
                if (string.IsNullOrEmpty(serialNumber))
                    return response;
                MqCensusSessionCore census = CenSessionFactory.Get(Session);
                GSuiteClient gsuiteClient = new GSuiteClient();
                response = await gsuiteClient.OpenDirectoryService(census, this);
                if (response.Result) {
                    MqEventLog.LogInformation("Directory Service opened, disabling devices:" + serialNumber);
                    if (gsuiteClient.DisableDevice(serialNumber)) {
                        response.Result = true;
                        response.Redirect = "";
                        response.Message = "OUs updated";
                    }
                }
                gsuiteClient = null;
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return response;
        }
        #endregion Methods called from the UI
        [HttpGet]
        public StandardResponse Configure()
        {
            // Configure never calls OpenDirectoryService; a true Result here only means
            // ConfigureAuthentication returned without throwing.
            StandardResponse response = new StandardResponse()
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm",
                Message = "See event log for more information."
            };
            try
            {
                MqCensusSessionCore census = CenSessionFactory.Get(Session);
                GSuiteAPI.GSuiteClient gsuiteClient = new GSuiteAPI.GSuiteClient();
                gsuiteClient.ConfigureAuthentication(census);
                response.Result = true;
                response.Redirect = "";
                response.Message = "";
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return response;
        }
    }
}
