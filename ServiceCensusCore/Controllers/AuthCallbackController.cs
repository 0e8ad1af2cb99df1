using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Mvc.Filters;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Handles the OAuth2 authorization callback.
    /// </summary>
    [AuthorizationCodeActionFilter]
    public class AuthCallbackController : Controller
    {
        protected static readonly Google.Apis.Logging.ILogger Logger = ApplicationContext.Logger.ForType<AuthCallbackController>();

        /// <summary>
        /// The flow for the current user.
        /// </summary>
        protected IAuthorizationCodeFlow Flow
        {
            get { return FlowData.Flow; }
        }

        /// <summary>
        /// The user for the current request.
        /// </summary>
        protected string UserId
        {
            get { return FlowData.GetUserId(this); }
        }

        /// <summary>
        /// Gets the flow metadata.
        /// </summary>
        /// <value>
        /// The flow metadata.
        /// </value>
        protected FlowMetadata FlowData
        {
            // The same flow metadata is used for every request in the application.
            get { return AuthResources.AppFlowMetadata; }
        }

        /// <summary>
        /// Called when the OAuth server returns an error which indicates an invalid authentication request
        /// or user action denied (no consent etc).
        /// </summary>
        protected ActionResult OnTokenError(TokenErrorResponse errorResponse)
        {
            try
            {
                string strError = errorResponse.Error + ", " + errorResponse.ErrorDescription + "," + errorResponse.ErrorUri;
                MqEventLog.LogError(strError);
                // The error text is HTML-encoded before it is written into the page.
                return Content("Error: " + WebUtility.HtmlEncode(strError));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Returns null only when logging or encoding the error itself throws.
                return null;
            }
        }

        /// <summary>
        /// This is the action which Authorization server calls upon authorization code is ready. The authorization server
        /// will call back with the authorization code as a query string.
        /// </summary>
        /// <returns>A redirect to the address kept in the state.</returns>
        [AsyncTimeout(10000)]
        public async Task<ActionResult> IndexAsync(
            AuthorizationCodeResponseUrl authorizationCode, CancellationToken taskCancellationToken)
        {
            try
            {
                // No code means the authorization server sent back an error. The error response is
                // built from the same callback parameters.
                if (string.IsNullOrEmpty(authorizationCode.Code))
                { 
                    var errorResponse = new TokenErrorResponse(authorizationCode);
                    Logger.Info("Received an error. The response is: {0}", errorResponse);
                    return OnTokenError(errorResponse);
                }

                Logger.Debug("Received \"{0}\" code", authorizationCode.Code);

                string requestedUri = Request.Url.ToString();
                // Drops the query string so the redirect URI sent in the token exchange matches
                // the one used in the authorization request. With no "?", IndexOf returns -1 and
                // Substring throws, which the catch below handles.
                requestedUri=requestedUri.Substring(0, requestedUri.IndexOf("?"));

                // CancellationToken.None is passed, so the exchange is not cancelled along with
                // the request. AsyncTimeout limits the action to 10000 ms.
                var token = await Flow
                    .ExchangeCodeForTokenAsync(UserId, authorizationCode.Code, requestedUri,
                        CancellationToken.None).ConfigureAwait(false);
                // The state parameter holds the address to return to once the token is stored.
                var redirectUri = await AuthWebUtility.ExtracRedirectFromState(
                    Flow.DataStore, UserId, authorizationCode.State).ConfigureAwait(false);

                return new RedirectResult(redirectUri);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // The exception text is HTML-encoded before it is written into the response.
                return Content("Error: " + WebUtility.HtmlEncode(ex.ToString()));
            }
        }
    }
}
