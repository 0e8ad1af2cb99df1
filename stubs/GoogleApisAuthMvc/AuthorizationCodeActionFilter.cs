// Stands in for AuthorizationCodeActionFilter of Google.Apis.Auth.Mvc (Google's MVC sign-in package, which is not served).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Responses;

namespace Google.Apis.Auth.OAuth2.Mvc.Filters
{
    /// <summary>
    /// Gives the action's AuthorizationCodeResponseUrl parameter the authorization server's answer in the query (code, state, error...).
    /// </summary>
    public class AuthorizationCodeActionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            NameValueCollection query = filterContext.HttpContext.Request.QueryString;
            foreach (ParameterDescriptor parameter in filterContext.ActionDescriptor.GetParameters())
            {
                if (parameter.ParameterType == typeof(AuthorizationCodeResponseUrl))
                {
                    var values = new Dictionary<string, string>();
                    foreach (string k in query.AllKeys)
                    {
                        values.Add(k, query[k]);
                    }
                    filterContext.ActionParameters[parameter.ParameterName] = new AuthorizationCodeResponseUrl(values);
                }
            }
        }
    }
}
