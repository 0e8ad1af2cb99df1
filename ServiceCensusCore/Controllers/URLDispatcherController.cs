namespace ServiceCensusCore.Controllers
{
	using System;
	using System.Web.Mvc;
	using System.Web;
	using System.Collections.Generic;

	using MqCenCore;
	using MqUtilsNET;

	using CyneZo;

	// Dispatcher calls View sessionMgr fromURl
	// Uses token to determine session and finds it's URL
	// replaces the urlbase
	// appends the querystring
	// to the found URL
	public class URLDispatcherController : Controller
	{
		// default redirect url
		private static string baseRedirURL = "/connect/logon.asp?UD=1";


		/// <summary>
		/// Entry function called from the URL Dispatcher page
		/// </summary>
		/// <returns></returns>
		public RedirectResult Index()
		{

			return this.Redirect(this.GetRedirectURL());

		}

		/// <summary>
		/// Gets "redirect" url based on input parameters (query string and found token)
		/// </summary>
		/// <returns></returns>
		private string GetRedirectURL()
		{
			// If this is still "" at the end, for any reason, the method falls back to
			// baseRedirURL.
			string returnUrl = "";
			string cacheQS = "";

			try
			{
				// Computed before any lookups so that the fallback URL still carries the query
				// string if a later step fails.
				cacheQS = LogonURL.GetQS(Request.QueryString.ToString());

				// get project
				string projectName = LogonURL.GetProject(this.Request);

				// get token
				if (projectName != "")
				{
					string token = Token.Get(this.Request);
					// create session

					if (token != "")
					{
						MqCensusSessionCore sessionCore = new MqCensusSessionCore();

						VNLogonInfoFile logonFile = new VNLogonInfoFile (VNLogonInfoFile.GetServiceLogonInfoFile());
						
						// The trusted session opens as the user in the service logon file, not as
						// the owner of the token.
						if (sessionCore.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, "<trusted-session-key>"))
						{
							string viewName = "";
							// create the url
							int viewID = LogonURL.GetView(sessionCore, this.Request, ref viewName);
							
							if (viewID > 0)
							{
								// Rebuilt once the view is known, so it now also carries the
								// project, view name, token and issue.
								cacheQS = LogonURL.GetQS(Request.QueryString.ToString(), projectName, viewName, token, LogonURL.GetIssue(this.Request).ToString());
								ViewSessionMgr sessionMgr = new ViewSessionMgr(sessionCore);

								// get view sessions
								List<ViewSession> foundSessions = sessionMgr.Find(token);

								if (foundSessions != null)
								{
									if (foundSessions.Count > 0)
									{
										// find the session by project or create one
										ViewSession foundsession = foundSessions.Find(x => (x.Project == projectName) && (x.View == viewID));
										ViewSessionDispatcher dispatcher = new ViewSessionDispatcher(sessionCore, System.Web.HttpContext.Current.Request);
										if (foundsession != null)
										{
											// if found, ok and redirect to session (get url)

											returnUrl = dispatcher.URL(foundsession, cacheQS);
										}
										else
										{
											// if not found, create session and get URL, (User and View must exist, project is optional)
											ViewSession newsession = sessionMgr.Create(foundSessions[0]);

											if (newsession != null)
											{
												returnUrl = dispatcher.URL(newsession, cacheQS);
											}
											else
											{
												MqEventLog.LogWarning("URLDispatcher - Failed to create a new view for getting the URL");
											}
										}
									}
									else
									{
										MqEventLog.LogWarning("URLDispatcher - Sessions count = 0 for token", MqEventLog.EventLogLevel.Medium);
									}
								}
								else
								{
									MqEventLog.LogWarning("URLDispatcher - no sessions found for token", MqEventLog.EventLogLevel.Medium);
								}
							}
							else
							{
								MqEventLog.LogWarning("URLDispatcher - No view received", MqEventLog.EventLogLevel.Medium);
							}
						}
						else
						{
							MqEventLog.LogWarning("URLDispatcher - Unable to open the trusted session");
						}
						// Runs after every attempt that had a token, unless an exception skipped
						// it.
						sessionCore.CloseSession();
					}
					else
					{
						MqEventLog.LogWarning("URLDispatcher - No token received", MqEventLog.EventLogLevel.Medium);
					}

				}
				else
				{
					MqEventLog.LogWarning("URLDispatcher - No project received", MqEventLog.EventLogLevel.Medium);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			if (returnUrl == "")
			{
				returnUrl = baseRedirURL;
				if (cacheQS != "")
				{
					// Joined with "&" because baseRedirURL already has a query string.
					returnUrl += "&" + cacheQS;
				}
			}
			return returnUrl;
		}
	}
}
