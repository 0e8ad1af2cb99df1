// Stands in for Microsoft.Owin, Microsoft.Owin.Security and Microsoft.Owin.Host.SystemWeb (Katana; not usable here, as Owin is
// not served) with the cookie and OpenID Connect sign-in of an MVC app: the members MSAuthController calls, and the module that
// signs a browser in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security;
using Newtonsoft.Json.Linq;

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static OwinContext GetOwinContext(this HttpContextBase context)
        {
            return new OwinContext(context);
        }

        public static OwinContext GetOwinContext(this HttpRequestBase request)
        {
            return new OwinContext(request.RequestContext.HttpContext);
        }
    }
}

namespace Microsoft.Owin
{
    public class OwinContext
    {
        public OwinContext(HttpContextBase context)
        {
            Authentication = new AuthenticationManager(context);
            Request = new OwinRequest { Cookies = context.Request.Cookies };
        }

        public AuthenticationManager Authentication { get; }
        public OwinRequest Request { get; }
    }

    public class OwinRequest
    {
        public HttpCookieCollection Cookies { get; set; }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }
    }

    public class AuthenticationManager
    {
        private readonly HttpContextBase _context;

        public AuthenticationManager(HttpContextBase context)
        {
            _context = context;
        }

        public ClaimsPrincipal User
        {
            get => _context.User as ClaimsPrincipal;
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            foreach (string t in new[] { OwinHttpModule.CookieType, OwinHttpModule.OpenIdConnectType })
            {
                yield return new AuthenticationDescription { AuthenticationType = t };
            }
        }

        /// <summary>Signing out of the cookie type forgets the browser's sign-in and drops its cookie.</summary>
        public void SignOut(params string[] authenticationTypes)
        {
            if (!authenticationTypes.Contains(OwinHttpModule.CookieType))
            {
                return;
            }
            HttpCookie cookie = _context.Request.Cookies[OwinHttpModule.CookieName];
            if (cookie != null)
            {
                OwinHttpModule.Tickets.TryRemove(cookie.Value, out _);
            }
            _context.Response.Cookies.Add(new HttpCookie(OwinHttpModule.CookieName, "") { Expires = DateTime.Now.AddDays(-1) });
            _context.User = new ClaimsPrincipal(new ClaimsIdentity());
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Cookie authentication with OpenID Connect sign-in at the Authority: the authority sends the browser to /signin-oidc with a code
    /// and the page to go back to (state); the code is exchanged at the authority's token endpoint and the id_token's user is kept
    /// under a new cookie. A request with that cookie is that user's (name, Name = preferred_username, NameIdentifier = sub).
    /// </summary>
    public class OwinHttpModule : IHttpModule
    {
        public const string CookieName = ".AspNet.Cookies", CookieType = "Cookies", OpenIdConnectType = "OpenIdConnect";
        internal static readonly ConcurrentDictionary<string, ClaimsPrincipal> Tickets = new ConcurrentDictionary<string, ClaimsPrincipal>();

        /// <summary>The sign-in server's address, ending in "/"; set when the app starts.</summary>
        public static string Authority { get; set; }

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => Authenticate(application.Context);
        }

        public void Dispose()
        {
        }

        private static void Authenticate(HttpContext context)
        {
            HttpCookie cookie = context.Request.Cookies[CookieName];
            if (cookie != null && Tickets.TryGetValue(cookie.Value, out ClaimsPrincipal user))
            {
                context.User = user;
            }
            if (context.Request.Path != "/signin-oidc" || string.IsNullOrEmpty(Authority))
            {
                return;
            }
            using (var client = new HttpClient())
            {
                var form = new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", context.Request.QueryString["code"] } };
                HttpResponseMessage answer = client.PostAsync(Authority + "token", new FormUrlEncodedContent(form)).Result;
                if (answer.IsSuccessStatusCode)
                {
                    string payload = JObject.Parse(answer.Content.ReadAsStringAsync().Result).Value<string>("id_token").Split('.')[1];
                    JObject claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.Replace('-', '+').Replace('_', '/').PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));
                    var identity = new ClaimsIdentity(new[]
                    {
                        new Claim("name", claims.Value<string>("name")),
                        new Claim(ClaimTypes.Name, claims.Value<string>("preferred_username")),
                        new Claim(ClaimTypes.NameIdentifier, claims.Value<string>("sub"))
                    }, CookieType);
                    string ticket = Guid.NewGuid().ToString("N");
                    Tickets[ticket] = new ClaimsPrincipal(identity);
                    context.Response.Cookies.Add(new HttpCookie(CookieName, ticket) { HttpOnly = true });
                }
            }
            context.Response.Redirect(context.Request.QueryString["state"] ?? "/", false);
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
