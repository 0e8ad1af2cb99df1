namespace ServiceCensusCore.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Web.Mvc;
	using System.Web.Services;
	using Newtonsoft.Json;
	using MqCenCore;
	using MqUtilsNET;

	using CyneZo;

	/// <summary>
	/// Choice Controller - for Select2 entries
	/// </summary>
	public class VNChoicesController : Controller
	{
		private const string SESSION_VAR_VEC_SESSION = "VecSessionCore";
		private const string QS_FLD_ID = "FID";
		private const string QS_USER_CONTEXT = "UN";

		// Current usage: Forms - single combo related to parent, Directory selection
		/// <summary>
		/// Called from the select2 component to get the sql to fill the content of the combo
		/// </summary>
		/// <returns></returns>
		[AllowAnonymous]
		public string GetSQL()
		{
			string sqlReturn = "";
			try
			{
				// Each call resolves the session core from the ASP.NET session and the UN query
				// value; a null result is logged and nothing is returned.
				MqCensusSessionCore sessionCore = CenSessionFactory.Get(this.Session, Request.QueryString.Get(QS_USER_CONTEXT).IfNull());
				if (sessionCore != null)
				{
					int projectID = 0;
					if (this.ResolveProjectFromURL(ref projectID))
					{
						VNProject project = sessionCore.OpenProject(projectID);
						if (project != null)
						{
							// We will support the old scheme of Tables 'lookup & directory' and Field id to get the datastore
							ChoiceTable choiceTable = this.LoadChoiceTable(project);
							if (choiceTable != null)
							{
								int viewID = 0;
								SQLStatement sql = ChoiceListUtils.GetSQLForChoiceTable(sessionCore, project,
									choiceTable,
									this.Request.QueryString,
                                    _defaultContextQueries,
                                    ref viewID);

								if (sql != null)
								{
									sqlReturn = sql.GetSQL();
								}
							}
							// Close runs only when nothing above threw; if something does, the
							// catch closes the whole session instead.
							project.Close();
						}
					}
				}
				else
				{
					MqEventLog.LogWarning("Failed to open session");
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				// Any failure also closes the session, and the caller gets an empty string.
				CenSessionFactory.Close(this.Session);
			}
			// An empty string means no session, no choice table or no SQL could be produced.
			return sqlReturn;
		}

		// Try to load a choice table given the id 'fld' in the querystring
		/// <summary>
		/// Helper function to load the Choice table
		/// </summary>
		/// <param name="proj"></param>
		/// <returns></returns>
		private ChoiceTable LoadChoiceTable(VNProject proj)
		{
			ChoiceTable result = null;
			try
			{
				Field field = null;
				// FID selects a project field; zero or less skips the field lookup.
				int lFid = Request.QueryString.Get(QS_FLD_ID).IfNullL();

				// get from field - backward compatibility
				if (lFid > 0)
				{
					field = proj.Fields.GetField(lFid);
					// A field without a choice data store counts as absent, so the table named in
					// the query string is used instead.
					if ((field != null) && (field.ChoiceTable_DSType == VNDataStore.DataStoreType.None))
					{
						field = null;
					}
				}

				// When both a valid field and TBL are given, the field wins.
				if (field != null)
				{
					result = new ChoiceTable(field, proj.VNDataStores);
				}
				else
				{
					// Spelling out the table (existing)
					result = this.LoadChoiceTableFromQS(proj);
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and null is returned, which callers treat as nothing to serve.
				MqEventLog.LogError(ex);
			}
			return result;
		}

		/// <summary>
		/// Gets the entries in the combo - sends the data as JSON
		/// </summary>
		/// <returns></returns>
		public string GetValues()
		{

			string jsonResult = "";
			try
			{
				MqCensusSessionCore sessionCore = CenSessionFactory.Get(this.Session, Request.QueryString.Get(QS_USER_CONTEXT).IfNull());
				if (sessionCore != null)
				{
					int projectID = 0;
					// open project
					if (this.ResolveProjectFromURL(ref projectID))
					{
						// The project is not opened here; it is passed by ID together with the FID
						// value.
						ChoiceListUtils choiceListUtils = new ChoiceListUtils(sessionCore, projectID,
							Request.QueryString.Get(QS_FLD_ID).IfNullL()); 

						jsonResult = choiceListUtils.GetJsonForChoiceTable(this.Request.QueryString);
					}
				}
				else
				{
					MqEventLog.LogWarning("Failed to open session");
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				CenSessionFactory.Close(this.Session);
			}
			return jsonResult;
		}

		/// <summary>
		/// General function to provide data for both select2 and maCombo
		/// The grid engine is also using it
		/// Would like to come up with a unified scheme - done here for the grid engine
		/// </summary>
		/// <returns></returns>
		public string GetValues_Simple()
		{
			string jsonResult = "";
			try
			{
				MqCensusSessionCore sessionCore = CenSessionFactory.Get(this.Session, Request.QueryString.Get(QS_USER_CONTEXT).IfNull());
				if (sessionCore != null)
				{
					int projectID = 0;
					if (this.ResolveProjectFromURL(ref projectID))
					{
						VNProject project = sessionCore.OpenProject(projectID);

						// We will support the old scheme of Tables 'lookup & directory' and Field id to get the datastore
						ChoiceTable choiceTable = this.LoadChoiceTable(project);
						if (choiceTable != null)
						{
							// Get the SQL
							int viewID = 0;
							SQLStatement sql = ChoiceListUtils.GetSQLForChoiceTable(sessionCore,
								project,
								choiceTable,
								this.Request.QueryString,
								_defaultContextQueries,
								ref viewID);

							if (sql != null)
							{
								// Run the query 
								string sqlstr = sql.GetSQL();

								// foramt result
								System.Data.DataSet ds = choiceTable.ChoicesDataStore.ExecuteQuery(sqlstr);

								// serialize
								jsonResult = JsonConvert.SerializeObject(ds);

							}
						}
						project.Close();
					}
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
				CenSessionFactory.Close(this.Session);
			}
			return jsonResult;
		}

		/// <summary>
		/// Helper function to resolve a project path into an ID.
		/// </summary>
		/// <param name="projectID" >the resolved project ID</param>
		/// <returns>True if project found, false otherwise.</returns>
		private bool ResolveProjectFromURL(ref int projectID)
		{
            bool returnFlag = false;
			try
			{
				// Only Proj is read, and it is never checked against existing projects.
				projectID = Request.QueryString.Get("Proj").IfNullL();

                // The flag is set only after the read succeeds, so any exception leaves it false.
                returnFlag = true;
                
            }
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return returnFlag;
		}

		// Only if a table string is passed
		/// <summary>
		/// Helper function to load a manual Choice table
		/// The Name of the table and datastore can be read from the input query string
		/// </summary>
		/// <param name="proj"></param>
		/// <returns></returns>
		private ChoiceTable LoadChoiceTableFromQS(VNProject proj)
		{
			
			ChoiceTable result = null;
			try
			{
				string tableStr = Request.QueryString.Get("TBL").IfNull();
				// DS carries the numeric value of DataStoreType.
				CyneZo.VNDataStore.DataStoreType dataStoreType = (CyneZo.VNDataStore.DataStoreType)Request.QueryString.Get("DS").IfNullL();
				// An empty TBL yields no table, and the method returns null.
				if (tableStr != "")
				{
					result = new ChoiceTable(tableStr, dataStoreType, proj.VNDataStores);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(ex);
			}
			return result;
		}

        /// <summary>
        /// A static list shared by all requests; nothing in this class adds to it.
        /// </summary>
        private static List<ContextQuery> _defaultContextQueries = new List<ContextQuery>();
	}
}
