/*
 * Handles sign-in through the OWIN claims identity for Census users. After authentication,
 * GetIdentity reads the name claims, passes the user name to ExternalLogon.SignIn and redirects to
 * the default logon URL. If sign-in succeeds, the redirect string it returns is added to that URL.
 * IsEnabled and IsAuthenticated are anonymous probes: one reads the AzureAuthEnabled global
 * setting, the other reports whether the request is authenticated. LogOut and GetUser work through
 * the OWIN authentication manager. GetIdentity and IsEnabled log any exception and return a
 * fallback result instead of throwing.
 */
namespace ServiceCensusCore.Controllers
{
    using MqCenCore;
    using MqUtilsNET;

    using Newtonsoft.Json;

    using System;
    using System.IdentityModel.Claims;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;


    /// <summary>
    /// Every action here needs an authenticated user except those marked AllowAnonymous, so a
    /// client can call IsEnabled and IsAuthenticated before it logs in.
    /// </summary>
    [Authorize]
    public class MSAuthController : Controller
    {
        public const string LOGON_TYPE_PARAMETER = "LogonType";
        public const string USER_NAME_PARAMETER = "UserName";

        /// <summary>
        /// Moved here from the Upload Controller
        /// Gets the identity info from MS, extracts user, gets Census license and redirects to
        /// to Census main page
        /// </summary>
        /// <returns></returns>
        public RedirectResult GetIdentity()
        {
            string url = "";
            try
            {
                // If we are here we know we are authenticated
                var oOWINContext = HttpContext.GetOwinContext();
                // The default URL is set before any claims are read, so a failure later in the
                // method still redirects to the plain logon page.
                url = ExternalLogon.GetDefaultLogonURL(this.HttpContext.Request);

                var identity = User.Identity as System.Security.Claims.ClaimsIdentity;
                // Get name of the user
                ViewBag.Name = identity?.FindFirst("name")?.Value;
                ExternalLogonInfo args = new ExternalLogonInfo();
                // The null-conditional chain leaves UserName null if the identity is not a
                // ClaimsIdentity or the Name claim is absent.
                args.UserName = identity?.FindFirst(System.IdentityModel.Claims.ClaimTypes.Name)?.Value;
                ViewBag.Username = args.UserName;

                MqEventLog.LogInformation("MSAuthController.GetIdentity, User Name found in identity claim:"+ ViewBag.Name + ", :"+ViewBag.UserName, MqEventLog.EventLogLevel.Medium);

                ViewBag.Subject = identity?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

                ExternalLogon logon = new ExternalLogon(this.Request);
                // The redirect string is only added when SignIn returns true, and it is added with
                // no separator between it and the URL.
                if (logon.SignIn(args, out string redirectStr))
                    url += redirectStr;
            } catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return Redirect(url);
        }

        [AllowAnonymous]
        public bool IsEnabled()
        {
            bool result = false;
            try
            {
                // Only a stored value of exactly 1 enables the feature. Any other number, or an
                // exception while reading it, leaves the result false.
                int lEnabled = GlobalVariables.Variables[ConfigurationItemManager.Setting.AzureAuthEnabled.ToString()].IfNullL();
                MqEventLog.LogInformation("MSAuthController.IsEnabled Getting Azure Auth enabled:" + lEnabled, MqEventLog.EventLogLevel.Medium);
                result = lEnabled == 1;
            } catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        [AllowAnonymous]
        public bool IsAuthenticated()
        {
            return this.Request.IsAuthenticated;
        }

        public void LogOut()
        {
            //the user is still authenticated according to the OCH Handler, so we check
            //IOwinContext
            var  oOWINContext = this.Request.GetOwinContext();
            
            var cookies = oOWINContext.Request.Cookies;

            // Signs out of every authentication type the context reports, not just one scheme.
            oOWINContext.Authentication.SignOut(
                this.HttpContext.GetOwinContext().Authentication
                    .GetAuthenticationTypes().Select(o => o.AuthenticationType ).ToArray());
        }

        public string GetUser()
        {
            // There are no null checks, so this relies on the OWIN user having an identity.
            return Request.GetOwinContext().Authentication.User.Identity.Name;
        }

    }
}
