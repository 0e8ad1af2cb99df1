/*
 * Exposes HTTP actions that read and change records in projects opened through a census session.
 * FindRecordsByLocation and UpdateFields open a trusted session themselves, using the service
 * logon info file and the request's user name, and close it before returning. The other actions
 * get a session from CenSessionFactory, keyed on the HTTP Session, and leave it open. Each action
 * logs exceptions with MqEventLog and reports them through an OperationResult's Result and
 * ErrorCodes, except GetList, which returns the exception message as content, and
 * FindFirstUserInput, which falls back to "Invalid request". FindFirstUserInput chooses between
 * two private helpers by project template; each helper finds one record by any of several key
 * fields and copies a fixed set of its field values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Entities;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqCenCore;
using MqUtilsNET;
using CyneZo;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore.Controllers
{
    public class ServiceCoreController : Controller
    {
        /// <summary>
        /// Passed to VNDataTable.ToJSON in GetList; that is its only use in this class.
        /// </summary>
        private const int MAX_RECORDS_LIST = 500;

        /// <summary>
        /// Finds the records that match the request's location and sets LastAudit on each one to
        /// the current time, but only in IssueMgr projects. The finder's result is returned as
        /// JSON.
        /// </summary>
        [Route("Resources/FindRecordsByLocation")]
        [HttpPost]
        public ActionResult FindRecordsByLocation(FindIdRequest request)
        {
            var result = new OperationResult<FindIdResponse>();
            Dictionary<string, string> locationList = new Dictionary<string, string>();
            try
            {
                OperationResult validationResult = request.Validate();

                if (validationResult.IsOk)
                {
                    MqCensusSessionCore ses = new MqCensusSessionCore();
                    VNLogonInfoFile lif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    // If the session does not open, no error is written, and the caller gets the
                    // default OperationResult created above.
                    if (ses.OpenTrustedSession(request.UserName, lif.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                    {
                        VNProject project = ses.OpenProject(request.ProjectName);
                        // One collection is built once and applied to every found record, so all
                        // of them get the same LastAudit value.
                        FieldValueCollection fValues = new FieldValueCollection(project);
                        // For any other template, result stays the empty OperationResult created
                        // at the start.
                        if (project.TemplateID == VNProject.ProjTemplate.IssueMgr)
                        {
                            fValues.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                            VNIssueFinder locationFinder = new VNIssueFinder();
                            locationFinder.Initialize(ses.CenSessionApp);
                            // result is replaced by the finder's result. Its Data.IdCollection
                            // must be a List<object> at runtime, or the cast throws and the catch
                            // below handles it.
                            result = locationFinder.FindRecordByLocation(request);
                            foreach (var id in (List<object>)result.Data.IdCollection)
                            {
                                // IfNullL turns each boxed id into the integer record ID that
                                // GetRecord expects.
                                DtsRecord rec = project.Records.GetRecord(MqCenUtils.IfNullL(id));
                                rec.Update(fValues);
                            }
                        }
                    }
                    // Runs after both outcomes of OpenTrustedSession. An exception before this
                    // line jumps straight to the catch and does not reach it.
                    ses.CloseSession();
                }
                else
                {
                    result.Result = false;
                    // Validation messages are reported under ErrorId.Unexpected, the same ID used
                    // for exceptions.
                    result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, validationResult.Messages);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, ex.Message);
            }
            // AllowGet lets the JSON helper serialize the result even though the route accepts
            // only POST.
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Loads one record by RecordId and starts from the values returned by its
        /// FieldValuesToSave. It adds the request's field values and saves them with Update, whose
        /// boolean becomes Result.
        /// </summary>
        [Route("Resources/UpdateFields")]
        [HttpPost]
        public OperationResult UpdateFields(RecordFieldsRequest request)
        {
            var result = new OperationResult();
            try
            {
                OperationResult validationResult = request.Validate();

                if (validationResult.IsOk)
                {
                    MqCensusSessionCore ses = new MqCensusSessionCore();
                    VNLogonInfoFile lif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    if (ses.OpenTrustedSession(request.UserName, lif.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                    {
                        var project = ses.OpenProject(request.ProjectName);
                        DtsRecord dtsRec = project.Records.GetRecord(request.RecordId);
                        FieldValueCollection fvc = dtsRec.FieldValuesToSave();
                        // The request's values go into the same collection as the record's own
                        // values, so a single Update call writes both.
                        fvc.Add(request.fieldValues);
                        result.Result = dtsRec.Update(fvc);
                    }
                    else
                    {
                        // A session that fails to open gets an explicit error here, and
                        // CloseSession below still runs.
                        result.Result = false;
                        result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, "Unable to open the trusted session");
                    }
                    ses.CloseSession();
                }
                else
                {
                    result.Result = false;
                    result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, validationResult.Messages);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Uses the factory session to look up information for one record. The IDs of the request's
        /// field values become the where clause passed to MqIssueManager.GetInfo, and the string it
        /// returns becomes Data.
        /// </summary>
        [Route("Resources/GetConfigurationSettings")]
        [HttpPost]
        public OperationResult<string> GetConfigurationSettings(RecordFieldsRequest request)
        {
            var result = new OperationResult<string>();
            try
            {
                OperationResult validationResult = request.Validate();

                if (validationResult.IsOk)
                {
                    MqCensusSessionCore ses = CenSessionFactory.Get(Session);
                    var project = ses.OpenProject(request.ProjectName);
                    FieldValueCollection fvc = new FieldValueCollection(project);
                    DtsRecord dtsRec = project.Records.GetRecord(request.RecordId);
                    MqIssueManager mgr = new MqIssueManager(ses);
                    fvc.Add(request.fieldValues);
                    // ToStringIDs renders the collection as field IDs, so the request's field
                    // keys, not their values, shape the lookup.
                    string whereClause = fvc.ToStringIDs();
                    result.Data = mgr.GetInfo(request.RecordId, whereClause);


                }
                else
                {
                    result.Result = false;
                    result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, validationResult.Messages);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Deletes every record listed in RecordIDs from the named project with one Records.Delete
        /// call, after logging who asked. No validation step runs before the delete.
        /// </summary>
        [HttpPost]
        public OperationResult<string> DeleteBatch(DtsRecordBatchRequest request)
        {
            var result = new OperationResult<string>();
            try
            {
                // RecordIDs is written into the log through its default string conversion.
                MqEventLog.LogInformation($"ServiceCoreController.DeleteBatch, Deleting records from Project:{request.Project}" +
                    $"\n Deleted by user:{request.UserID}" + $"\nRecords to delete:{request.RecordIDs}", MqEventLog.EventLogLevel.Debug);
                MqCensusSessionCore ses = CenSessionFactory.Get(Session);
                var project = ses.OpenProject(request.Project);
                project.Records.Delete(request.RecordIDs);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Marks records as confirmed by stamping LastAudit and User_Confirmation with the current
        /// time on every listed record in one batch update. This happens only in IssueMgr projects.
        /// </summary>
        [HttpPost]
        public OperationResult<string> UserConfirmation(DtsRecordBatchRequest request)
        {
            var result = new OperationResult<string>();
            try
            {
                MqEventLog.LogInformation($"ServiceCoreController.UserConfirmation, Confirming records of Project:{request.Project}" +
                    $" by user:{request.UserID}" + $"\nRecords to confirm:{request.RecordIDs}", MqEventLog.EventLogLevel.Debug);
                MqCensusSessionCore ses = CenSessionFactory.Get(Session);
                var project = ses.OpenProject(request.Project);
                if (project.TemplateID == VNProject.ProjTemplate.IssueMgr)
                {
                    FieldValueCollection fvc = new FieldValueCollection(project);
                    fvc.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                    // The two fields come from separate DateTime.Now calls, so their values can
                    // differ by a few ticks.
                    fvc.Add(Asset.DtsFields.User_Confirmation, DateTime.Now);
                    project.Records.Update(request.RecordIDs, fvc);
                    // Result is set to true only here. Other templates return without setting
                    // Result.
                    result.Result = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unexpected, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the rows of a saved query as a JSON string built by VNString, not by the MVC
        /// Json helper. If the query ID does not exist in the project, the content is an empty
        /// string.
        /// </summary>
        [HttpGet]
        [Authorize]
        public ActionResult GetList(string project, GetListRequest request)
        {
            string jsonResult = "";
            try
            {
                MqEventLog.LogInformation($"ServiceCoreController.GetList, Getting list for Project:{project}" +
                        $"\nRequest:{request.ToString()}", MqEventLog.EventLogLevel.Debug);

                MqCensusSessionCore ses = CenSessionFactory.Get(Session);
                VNProject proj = ses.OpenProject(project);
                if (proj.Queries.Exists(request.QueryID))
                {
                    SLQueryInfo qInfo = new SLQueryInfo();
                    qInfo.QueryID = request.QueryID;                //requisite
                    qInfo.LayoutID = request.LayoutID;              //optional argument
                    // A FieldTemplate of 0 counts as not supplied and is replaced with 3 before
                    // the cast to FieldAliasTemplateEnum. Any other number is cast as given.
                    if (request.FieldTemplate==0)
                    {
                        request.FieldTemplate = 3;
                    }
                    DataTable dt = proj.Records.Get(qInfo, (MqQueryEngine.FieldAliasTemplateEnum)request.FieldTemplate); //optional argument
                    MqEventLog.LogInformation($"ServiceCoreController.GetList, Returning list with:{dt.Rows.Count} records.", MqEventLog.EventLogLevel.Debug);
                    VNDataTable vnDt = new VNDataTable(dt);
                    // The table is wrapped in VNDataTable and converted with MAX_RECORDS_LIST
                    // before serialization.
                    jsonResult = VNString.JSON_Serialize(vnDt.ToJSON(MAX_RECORDS_LIST));
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // On failure the caller gets the plain exception text instead of JSON.
                jsonResult = ex.Message;
            }
            return Content(jsonResult);
        }

        /// <summary>
        /// Looks up one record by a match key and returns chosen fields keyed by field ID. The
        /// project may be given as a numeric ID or as a name.
        /// </summary>
        [HttpGet]
        public ActionResult FindFirstUserInput(string project, FindDtsRecordRequest request)
        {
            ActionResult JsonRetValue = Content("Invalid request");
            try
            {
                MqCensusSessionCore ses = CenSessionFactory.Get(Session);
                // Text that converts to a positive number, such as "12", opens project 12 by ID.
                // Any other text is used as the project name.
                int ProjID = MqCenUtils.IfNullL(project);
                VNProject proj;
                if (ProjID>0)
                {
                    proj = ses.Projects.Get(ProjID);
                }
                else
                {
                    proj = ses.Projects.Get(project);
                }
                FieldValueCollection fvc = null;
                // Only SchoolUser and IssueMgr projects are handled. Any other template leaves fvc
                // null, so the "Invalid request" content is returned.
                switch (proj.TemplateID)
                {
                    case VNProject.ProjTemplate.SchoolUser:
                        fvc = GetDtsRecordInfo_Users(proj, request.MatchKey);
                        break;

                    case VNProject.ProjTemplate.IssueMgr:
                        fvc = GetDtsRecordInfo_Resources(proj, request.MatchKey);
                        break;
                }
                if (fvc != null)
                {
                    // Property names in the output JSON come from field IDs, as
                    // JSONPropertyMapping.ID selects.
                    var recJson = fvc.ToJSON(CyneZo.DtsFieldDef.JSONPropertyMapping.ID);
                    JsonRetValue = Json(recJson, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, and the "Invalid request" content set at the start
                // is returned.
                MqEventLog.LogError(ex);
            }
            return JsonRetValue;
        }
        /// <summary>
        /// Searches user records for the first one whose key fields match matchKey. Returns ten
        /// fixed fields, or null when nothing matches.
        /// </summary>
        private FieldValueCollection GetDtsRecordInfo_Users(VNProject proj, string matchKey)
        {
            FieldValueCollection fvc = null;
            string Account = proj.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.AccountType);
            int[] FieldIDs;
            // An AccountType containing "edu" (case-sensitive) adds Lunch_ID as an extra lookup
            // key. Lunch_ID is searched but is not among the returned fields.
            if (Account.Contains("edu"))
            {
                FieldIDs = new int[] { UserAccount.DtsFields.Lunch_ID.ID, UserAccount.DtsFields.EmployeeID.ID, UserAccount.DtsFields.Email_1.ID,
                                                   UserAccount.DtsFields.Full_Name.ID, UserAccount.DtsFields.UserName.ID, UserAccount.DtsFields.ID.ID };
            }
            else
            {
                FieldIDs = new int[] { UserAccount.DtsFields.EmployeeID.ID, UserAccount.DtsFields.Email_1.ID,
                                                   UserAccount.DtsFields.Full_Name.ID, UserAccount.DtsFields.UserName.ID, UserAccount.DtsFields.ID.ID };
            }
            // The record is found when any listed field matches. FindFirstWithAnyKey's null result
            // is what makes this helper return null.
            DtsRecord dtsRec = proj.Records.FindFirstWithAnyKey(matchKey, FieldIDs);
            if (dtsRec!=null)
            {
                fvc = dtsRec.GetFieldValues(
                    new int[] { UserAccount.DtsFields.ID.ID, UserAccount.DtsFields.Full_Name.ID,  UserAccount.DtsFields.UserName.ID,
                                          UserAccount.DtsFields.Email_1.ID, UserAccount.DtsFields.EmployeeID.ID, UserAccount.DtsFields.First_Name.ID,
                                          UserAccount.DtsFields.Last_Name.ID, UserAccount.DtsFields.Grade_Level.ID, UserAccount.DtsFields.Home_Room.ID,
                                          UserAccount.DtsFields.Location.ID
                      });
            }
            return fvc;
        }

        /// <summary>
        /// Asset version of the lookup: matchKey is tried against ID, SerialNumber and AssetTag,
        /// and eight asset fields are returned. The result is null when no record matches.
        /// </summary>
        private FieldValueCollection GetDtsRecordInfo_Resources(VNProject proj, string matchKey)
        {
            FieldValueCollection fvc = null;
            int[] FieldIDs = new int[] { Asset.DtsFields.ID.ID, Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID
            };
            DtsRecord dtsRec = proj.Records.FindFirstWithAnyKey(matchKey, FieldIDs);
            if (dtsRec != null)
            {
                fvc = dtsRec.GetFieldValues(
                    new int[] { Asset.DtsFields.ID.ID, Asset.DtsFields.Name.ID, Asset.DtsFields.SerialNumber.ID,
                        Asset.DtsFields.AssetType.ID, Asset.DtsFields.AssetTag.ID, Asset.DtsFields.Location.ID, Asset.DtsFields.Model.ID,
                        Asset.DtsFields.Manufacturer.ID
                                                            });
            }
            return fvc;
        }



    }
}
