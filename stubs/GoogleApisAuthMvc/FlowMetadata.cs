// Stands in for FlowMetadata of Google.Apis.Auth.Mvc (Google's MVC sign-in package, which is not served).
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Flows;

namespace Google.Apis.Auth.OAuth2.Mvc
{
    /// <summary>
    /// An MVC app's authorization code flow, the user of a request, and the path of the app's callback.
    /// </summary>
    public abstract class FlowMetadata
    {
        public virtual string AuthCallback
        {
            get => "/AuthCallback/IndexAsync";
        }

        public abstract IAuthorizationCodeFlow Flow { get; }

        public abstract string GetUserId(Controller controller);
    }
}
