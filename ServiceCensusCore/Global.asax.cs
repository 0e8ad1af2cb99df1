/*
 * Runs once when the app starts. It maps the routes, then opens a service session only long enough
 * to load the settings and take the Microsoft sign-in authority from them.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using MqCenCore;

namespace ServiceCensusCore
{
    /// <summary>
    /// The web app's start: routes, the settings read into GlobalVariables, and the Microsoft sign-in server (MSAuthority setting).
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            // Attribute routes are mapped first, so they are matched before the conventional
            // App/Index route.
            RouteTable.Routes.MapMvcAttributeRoutes();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "App", action = "Index", id = UrlParameter.Optional });
            var lif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            var ses = new MqCensusSessionCore();
            if (ses.OpenTrustedSession(lif.User, lif.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
            {
                GlobalVariables.Load(ses);
                Microsoft.Owin.Host.SystemWeb.OwinHttpModule.Authority = GlobalVariables.Get("MSAuthority");
            }
            // The session is closed whether or not it opened; after a failed open, the settings
            // and the authority stay unset.
            ses.CloseSession();
        }
    }
}
