// Stands in for AuthorizationCodeActionFilter of Google.Apis.Auth.Mvc (Google's MVC sign-in package, which is not served).
using System.Linq;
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
            var query = filterContext.HttpContext.Request.QueryString;
            foreach (var parameter in filterContext.ActionDescriptor.GetParameters().Where(p => p.ParameterType == typeof(AuthorizationCodeResponseUrl)))
            {
                filterContext.ActionParameters[parameter.ParameterName] = new AuthorizationCodeResponseUrl(query.AllKeys.ToDictionary(k => k, k => query[k]));
            }
        }
    }
}
