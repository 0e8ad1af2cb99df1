/*
 * Runs one cycle of HR and IT action processing. Employees whose job end date and time have passed
 * are marked terminated, and deprovisioning actions are queued for them or for the job roles they
 * no longer hold. Pending requests are handled, in-progress actions are updated, ready actions are
 * started in chain order, and asset resources are moved to their provisioned or deprovisioned
 * status. Actions are queued by adding rows to tblActionExec under one new exec ID per call,
 * skipping actions that already have a row. Most steps catch and log their own errors and return
 * false, "" or null, so a failure in one step does not stop later steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;
using MqDBTools404;
using ADODB;
using MqUtilsNET;
using MqSQL10;
using MqCenCore;
using CyneZo;
using System.Data;
using MqCenX20;
using MqCensusWeb65;

namespace MqHRITActionExec
{
    /// <summary>
    /// With the class visible to COM, its public members are visible to COM unless marked
    /// otherwise; ExecuteActions opts out, so COM callers reach the queuing logic only through the
    /// CMqDataStore/IMqCenApp overloads.
    /// </summary>
    [ComVisible(true)]
    public class MqHRITActionExec : IMqHRITActionExec
    {
        private const string ACTIONS_PROJECT_NAME = "Actions";
        private const int USERS_PROJECT_ID = 8;
        /// <summary>
        /// Used both as a project ID for the existence check in SetResourceProvisionedStatus and,
        /// cast to VNProject.ProjTemplate, to fetch the assets project in SetResourceStatus; both
        /// uses must refer to the same project.
        /// </summary>
        private const int RESOURCE_PROJECT_ID = 15;

        public void PerformActions(CMqProject actionsMqProject, IMqCenApp cenApp)
        {
  
        }

        /// <summary>
        /// Runs the whole cycle in a fixed order against the Assets project: terminations, expired
        /// items, pending requests, loading the action collection, updating in-progress actions,
        /// starting ready actions, then the provisioned and deprovisioned status passes.
        /// </summary>
        [ComVisible(false)]
        public void ExecuteActions(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("ExecuteActions, Start", MqEventLog.EventLogLevel.Full);

                // The Assets project supplies the MQSys store, used here as the resource store,
                // and the Action store; the user job tables are read through the session's own
                // Users store instead.
                VNProject assetsProj = session.Projects.Get(VNProject.ProjTemplate.Assets);

                MqActionCol actions = new MqActionCol();

                // These are filled by GetConnectionSettings and stay empty strings when the
                // matching setting is not configured; they are passed on unchanged to the ticket
                // and action handlers.
                string sessionInfo = "", hdProject = "", cmProject = "", userName = "", password = "";

                MqEventLog.LogInformation("Call Get Connection Settings", MqEventLog.EventLogLevel.Full);
                // GetConnectionSettings rethrows on failure, unlike the other steps, so a settings
                // error aborts the whole cycle and ends in the catch below before any termination
                // or action work is done.
                GetConnectionSettings(session, ref sessionInfo, ref hdProject, ref cmProject, ref userName, ref password);
                // Only the session path, help desk project and user name are logged; the password
                // is left out of the message.
                MqEventLog.LogInformation("GetConnectionSettings: " + sessionInfo + ", " + hdProject + ", " + userName, MqEventLog.EventLogLevel.Debug);

                // handle employees whose jobs have ended
                CheckForNewlyTerminatedEmployees(assetsProj.DataStore(VNDataStore.DataStoreType.MQSys), assetsProj.DataStore(VNDataStore.DataStoreType.Action), session.DataStore(VNDataStore.DataStoreType.Users), session);

                // trigger assets/people actions that have passed their expiration date
                ExpiredAssets exp = new ExpiredAssets();
                exp.TriggerActions(session);

                MqEventLog.LogInformation("Call Handle Action Request Assets", MqEventLog.EventLogLevel.Full);
                VNAssetMgr assetsClass = new VNAssetMgr();
                assetsClass.HandlePendingRequests(session);

                MqEventLog.LogInformation("Call Load of Actions", MqEventLog.EventLogLevel.Full);
                // The loaded collection is shared by the update and start passes, so changes made
                // to an action object in the first pass are seen by the second.
                actions.Load("", assetsProj.DataStore(VNDataStore.DataStoreType.Action), assetsProj.DataStore(VNDataStore.DataStoreType.Users));

                MqEventLog.LogInformation("Call Update Active Actions", MqEventLog.EventLogLevel.Full);
                // A manual action found complete here has its in-memory ExecStatus set to
                // ExecutionComplete, so in the start pass that follows, its successor in the same
                // collection can start in the same cycle.
                UpdateActiveActions(actions, assetsProj.DataStore(VNDataStore.DataStoreType.Action), assetsProj, userName, password, 
                    sessionInfo, hdProject, cmProject, session);

                MqEventLog.LogInformation("Call Start Next Actions", MqEventLog.EventLogLevel.Full);
                StartNextActions(session, actions, assetsProj.DataStore(VNDataStore.DataStoreType.Action), assetsProj, userName, 
                    password, sessionInfo, hdProject, cmProject);

                MqEventLog.LogInformation("Call Set Assets Provisioned Status", MqEventLog.EventLogLevel.Full);
                // Passing 0 as the employee ID leaves out the tblEmpRes filter, so this pass
                // covers every matching asset resource, not only those of one employee.
                SetResourceProvisionedStatus(session, 
                                            assetsProj.DataStore(VNDataStore.DataStoreType.MQSys), 
                                            assetsProj.DataStore(VNDataStore.DataStoreType.Action), 
                                            actionEventType.provisioning, 0);

                MqEventLog.LogInformation("Call Set Assets De-provisioned Status", MqEventLog.EventLogLevel.Full);
                // Runs after the provisioning pass and also for all employees; it only picks
                // resources whose status is currently DEPROVISIONING.
                SetResourceProvisionedStatus(session, 
                                            assetsProj.DataStore(VNDataStore.DataStoreType.MQSys), 
                                            assetsProj.DataStore(VNDataStore.DataStoreType.Action), 
                                            actionEventType.deprovisioning, 0);
                MqEventLog.LogInformation("ExecuteActions End", MqEventLog.EventLogLevel.Full);

            }
            catch (Exception ex)
            {
                // Any exception not caught by an inner step ends the cycle here and is logged
                // as-is, without MqException.Wrap.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// COM entry point: wraps the raw datastores and the app object into session-level types
        /// and delegates to the private overload; if either datastore is null nothing is queued and
        /// no error is raised.
        /// </summary>
        [ComVisible(true)]
        public void AddActionsToBeExecuted(CMqDataStore resourcesDat, CMqDataStore actionsDat, int employeeID, actionEventType type, IMqCenApp cenApp)
        {
            try
            {
                MqEventLog.LogInformation("In AddActionsToBeExecuted", MqEventLog.EventLogLevel.Debug);
                if (resourcesDat != null && actionsDat != null)
                {
                    VNDataStore resourcesVNDat = new VNDataStore(resourcesDat);
                    VNDataStore actionsVNDat = new VNDataStore(actionsDat);

                    MqCensusSessionCore session = new MqCensusSessionCore(cenApp);

                    AddActionsToBeExecuted(resourcesVNDat, actionsVNDat, employeeID, type, session);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// Queues every action of the given event type that belongs to the employee; resourcesDat
        /// is only checked for null and is not otherwise used.
        /// </summary>
        private void AddActionsToBeExecuted(VNDataStore resourcesDat, VNDataStore actionsDat, int employeeID, actionEventType type, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In AddActionsToBeExecuted", MqEventLog.EventLogLevel.Debug);

                if (resourcesDat != null && actionsDat != null)
                {
                    // Gets a comma-separated list such as "12,15", or "" when the employee has no
                    // matching actions or the query fails.
                    string actionIDs = GetActionIDs(employeeID, type, actionsDat);
                    MqEventLog.LogInformation("actionIDs=" + actionIDs, MqEventLog.EventLogLevel.Debug);
                    if (actionIDs != "")
                    {
                        AddActionsToExecTable(actionsDat, actionIDs, session);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }


        /// <summary>
        /// COM entry point for queuing by resource; as in the employee variant, null datastores
        /// make the call a silent no-op.
        /// </summary>
        [ComVisible(true)]
        public void AddActionsToBeExecutedByResource(CMqDataStore resourcesDat, CMqDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, IMqCenApp cenApp)
        {
            try
            {
                if (resourcesDat != null && actionsDat != null)
                {
                    VNDataStore resourcesVNDat = new VNDataStore(resourcesDat);
                    VNDataStore actionsVNDat = new VNDataStore(actionsDat);
                    MqCensusSessionCore session = new MqCensusSessionCore(cenApp);

                    AddActionsToBeExecutedByResource(resourcesVNDat, actionsVNDat, resourceID, resourceStatus, type, session);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// Queues the actions linked to one resource and, for deprovisioning only, records on the
        /// resource whether work is still to be done.
        /// </summary>
        private void AddActionsToBeExecutedByResource(VNDataStore resourcesDat, VNDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, MqCensusSessionCore session)
        {
            try
            {
                if (resourcesDat != null && actionsDat != null)
                {
                    // The resource status chooses which linked actions count: UNASSIGNED takes
                    // every linked action, and any other value needs the resource's current Status
                    // to match.
                    string actionIDs = GetActionIDsByResource(resourceID, resourceStatus, type, resourcesDat, actionsDat);

                    if (actionIDs != "")
                    {
                        AddActionsToExecTable(actionsDat, actionIDs, session);
                        // When actions were queued the resource is marked IN_PROGRESS; when none
                        // match, the else branch marks it COMPLETE straight away, because nothing
                        // is left to run for it.
                        if (type == actionEventType.deprovisioning)
                            SetResourceStatus(resourceID, (int)MqEnumsHRIT.DeprovResourceStatus.IN_PROGRESS, session);
                    }
                    else
                    {
                        if (type == actionEventType.deprovisioning)
                            SetResourceStatus(resourceID, (int) MqEnumsHRIT.DeprovResourceStatus.COMPLETE, session);
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }


        /// <summary>
        /// Marks ended jobs as terminated first, then reads every terminated job row, so each run
        /// revisits earlier terminations too; requeuing is harmless because AddActionsToExecTable
        /// skips actions that already have an exec row.
        /// </summary>
        private void CheckForNewlyTerminatedEmployees(VNDataStore resourcesDat, VNDataStore actionsDat, VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In CheckForNewlyTerminatedEmployees", MqEventLog.EventLogLevel.Debug);
                // Must run before the query below, because that query selects by TERMINATED status
                // and the job-existence checks rely on the ended job already being excluded as
                // terminated.
                SetStatusForTerminatedEmployeeJobs(session, usersDB);

                DataSet jobsDS = GetRecentlyTerminatedEmployees(usersDB, session);

                // A null DataSet means the query failed and was already logged, so no rows are
                // processed.
                if (jobsDS != null)
                {
                    foreach (DataRow row in jobsDS.Tables[0].Rows)
                    {
                        // merge of end date and time
                        DateTime endDateTime = MqCenUtils.MergeDateAndTime(VNDataRow.GetD(row, "End_Date"), VNDataRow.GetD(row, "End_Time"));
                        // A positive span means the end moment is strictly in the past; for
                        // example an end time of 17:00 checked at 17:00:05 gives 5 seconds and the
                        // row is processed.
                        TimeSpan ts = DateTime.Now.Subtract(endDateTime);

                        if (ts.TotalSeconds > 0)
                        {
                            // In the job table, nID is the employee's ID, so it serves as the
                            // employee ID for the queuing and account calls below.
                            int employeeID = VNDataRow.GetL(row, "nID");

                            // check for other pending jobs
                            if (EmployeeHasActiveJobs(employeeID, usersDB, session) == true)
                            {
                                // deprovision resources for job if it is the last for that job
                                int jobProvID = VNDataRow.GetL(row, "Job_Position");
                                // Resources tied to the job position are queued without checking
                                // for other jobs with the same position; only the three role
                                // fields below get that check.
                                TerminateJobResources(resourcesDat, actionsDat, employeeID, jobProvID, session);

                                // now the Title, Department & Unit
                                string[] fields = new string[] { "Job_Title", "Department", "Unit" };
                                // Walks index 0 to 2 of the three role fields; each field name is
                                // also the column name read from the row and used in the SQL of
                                // the role check.
                                for (int i = fields.GetLowerBound(0); i <= fields.GetUpperBound(0); i++)
                                {
                                    Int32 jobRole = VNDataRow.GetL(row, fields[i]);
                                    // The ended job is already marked TERMINATED and so is
                                    // excluded by that check; a true result means a different
                                    // active job still holds this role, and its resources are
                                    // kept.
                                    if (EmployeeHasOtherJobsSameRole(employeeID, jobRole, fields[i], usersDB, session) == false)
                                    {
                                        TerminateJobResources(resourcesDat, actionsDat, employeeID, jobRole, session);

                                    }
                                }
                            }
                            else
                            {
                                // add deprovisioning actions for employee
                                AddActionsToBeExecuted(resourcesDat, actionsDat, employeeID, actionEventType.deprovisioning, session);

                                // clear shared directory data for user
                                UserAccount user = new UserAccount(session, employeeID);
                                user.Terminate();
                            }

                            // set provisioned status of any resources that were assigned to the employee
                            // to de-provisioned
                            SetResourceProvisionedStatus(session, resourcesDat, actionsDat, actionEventType.deprovisioning, employeeID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// Finds job rows whose end has passed and that are not yet TERMINATED or have no status,
        /// and sets their employment status to TERMINATED through the users project.
        /// </summary>
        private bool SetStatusForTerminatedEmployeeJobs(MqCensusSessionCore session, VNDataStore usersDB)
        {
            try
            {
                MqEventLog.LogInformation("In SetStatusForTerminatedEmployeeJobs", MqEventLog.EventLogLevel.Debug);

                // set the employment status of employees with jobs that have ended to -
                // 3 = TERMINATED

                // build the where clause via the sql helper class which will create the proper formatting
                // for the end date and time of the job as set by the user, taking the current datastore type

                // end time is stored as a separate column
                CMqSQLWhereHelperClass helper = new CMqSQLWhereHelperClass();

                string endDate, endTime;
                // Both values come from the same DateTime.Now string, formatted by the helper for
                // the datastore's provider, once as a date-time and once as a time, so that they
                // match the column types.
                endDate = helper.FormatValue(DateTime.Now.ToString(), (short)MqEnumsHRIT.DateFields.DateTime, usersDB.ProviderType, false);
                endTime = helper.FormatValue(DateTime.Now.ToString(), (short)MqEnumsHRIT.DateFields.Time, usersDB.ProviderType, false);
                // Picks tblUser or tblUser_Employment from configuration; all job queries here use
                // the same choice so that they read the same rows.
                string table = GetJobTable(session);

                // If the helper returns an empty date, no update is made but the method still
                // returns true.
                if (endDate != "")
                {
                    // where [End_Date] is earlier than the current date
                    // or [End_Date] = current date with time is earlier than now
                    string sql = "SELECT [nID] FROM [" + table + "] WHERE ([End_Date] < " + endDate +
                        " OR ([End_Date] = " + endDate + " AND [End_Time] < " + endTime + "))" +
                        " AND ([Employment_Status] <> " + (int)MqEnumsHRIT.EmploymentStatus.TERMINATED + " OR [Employment_Status] IS NULL)";
                    MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Debug);

                    // The IDs come from the job table's nID column and are then used as record IDs
                    // in the users project update.
                    int[] ids = usersDB.Execute_GetIDs(sql);
                    FieldValueCollection fldVals = new FieldValueCollection(session.Projects.GetUsersProject());
                    fldVals.Add(UserAccount.DtsFields.EmploymentStatus, (int)MqEnumsHRIT.EmploymentStatus.TERMINATED);

                    // The update goes through the users project's record layer rather than a raw
                    // SQL UPDATE.
                    session.Projects.GetUsersProject().Records.Update(ids, fldVals);
                   
                }

                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }

        }

        /// <summary>
        /// Despite "Recently", the filter is only the TERMINATED status, so every terminated job
        /// row is returned; on error it logs and returns null, which the caller checks.
        /// </summary>
        private DataSet GetRecentlyTerminatedEmployees(VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                string table = GetJobTable(session);
                string sql = "SELECT [nID], [Job_Position], [Job_Title], [Department]," +
                    " [Unit], [End_Date], [End_Time] FROM [" + table + "]" +
                    " WHERE [Employment_Status]=" + (int)MqEnumsHRIT.EmploymentStatus.TERMINATED;
                
                return usersDB.ExecuteQuery(sql);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return null;
            }
        }

        /// <summary>
        /// Finds action IDs that are linked to a resource and have the given event type; the linked
        /// IDs come from the resource store and are filtered in the action store, so the first
        /// result is carried across as text.
        /// </summary>
        private string GetActionIDsByResource(int resourceID, int resourceStatus, actionEventType type, VNDataStore resourcesDat, VNDataStore actionsDat)
        {
            string actionIDs;
            try
            {
                MqEventLog.LogInformation("In GetActionIDsByResource for resource " + resourceID, MqEventLog.EventLogLevel.Debug);
                actionIDs = "";

                // The resource store gives the linked action IDs as a list such as "3,9", or ""
                // when there are none.
                string sql = GetActionIDsForResource(resourceID, resourceStatus, resourcesDat, ",");
                
                if (sql != "")
                {
                    // The list is inlined into an IN clause, e.g. "... WHERE [Event_Type]=1 AND
                    // [nID] IN (3,9)"; an empty list is caught by the check above, since "IN ()"
                    // would not be valid SQL.
                    sql = "SELECT [nID] FROM [tblDts] WHERE [Event_Type]=" + (int)type + " AND [nID] IN (" + sql + ")";
                    int[] ids = actionsDat.Execute_GetIDs(sql);

                    if (ids != null)
                    {
                        // Both a null result and an empty array give "", which callers treat as
                        // nothing to queue.
                        actionIDs = string.Join(",", ids);
                    }
                }

                MqEventLog.LogInformation("GetActionIDsByResource returning " + actionIDs, MqEventLog.EventLogLevel.Debug);
                return actionIDs;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return "";
            }
        }

        /// <summary>
        /// Returns the comma-joined IDs of the employee's actions for one event type; the enum is
        /// compared as its integer value.
        /// </summary>
        private string GetActionIDs(int employeeID, actionEventType type, VNDataStore actionsDat)
        {
            try
            {
                string actionIDs = "";

                MqEventLog.LogInformation("In GetActionIDs for " + employeeID, MqEventLog.EventLogLevel.Debug);
                string sql = "SELECT [nID] FROM [tblDts] WHERE [Event_Type]=" + (int)type + " AND [Employee_ID] = " + employeeID;
                MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Debug);
                int[] ids = actionsDat.Execute_GetIDs(sql);
                if (ids != null)
                {
                    actionIDs = string.Join(",", ids);
                }

                return actionIDs;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return "";
            }
        }

        /// <summary>
        /// Adds one tblActionExec row for each listed action that has no row yet; all rows added in
        /// one call share the same exec ID, and each gets its own nCompositeID.
        /// </summary>
        private void AddActionsToExecTable(VNDataStore actionsDat, string actionIDs, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("MqHRITActionExec.AddActionsToExecTable, In AddActionsToExecTable with " + actionIDs, MqEventLog.EventLogLevel.Full);

                if (actionIDs != "")
                {
                    int execID = 0;
                    // The starting status of new rows comes from the ActionsExecutionMode setting;
                    // an unset or Unknown value falls back to ReadyForExecution.
                    int execMode = MqCenUtils.IfNullL(new ConfigurationItemManager(session).GetSettingValue(ConfigurationItemManager.Setting.ActionsExecutionMode));
                   
                    if (execMode == (int)VNAction.ExecutionStatus.Unknown)
                        execMode = (int)VNAction.ExecutionStatus.ReadyForExecution;

                    // use the action datastore connection
                    cenDSConnectionReturnEnum ReturnCode = new cenDSConnectionReturnEnum();
                    // Gets the exec ID once for the whole batch, from tblActionExec.nID over the
                    // action store's connection, so the queued actions are grouped under one ID.
                    execID = MqCenUtils.GetNewID(actionsDat.MQDataStore.GetConnection(ref ReturnCode), "tblActionExec", "nID");
                    MqEventLog.LogInformation("MqHRITActionExec.AddActionsToExecTable, Adding action execID=" + execID, MqEventLog.EventLogLevel.Full);

                    string[] arrActionIDs = actionIDs.Split(',');

                    Recordset rs = new Recordset();
                    // Opens all existing exec rows for the listed actions at once; the keyset
                    // cursor with optimistic locking lets AddNew be used on the same recordset.
                    string sql = "SELECT * FROM tblActionExec WHERE [nActionID] IN (" + actionIDs + ")";
                    rs.Open(sql, actionsDat.MQDataStore.GetConnection(ref ReturnCode), ADODB.CursorTypeEnum.adOpenKeyset, ADODB.LockTypeEnum.adLockOptimistic, (int)ADODB.CommandTypeEnum.adCmdText);

                    MqEventLog.LogInformation("MqHRITActionExec.AddActionsToExecTable, arrActionIDs.Length=" + arrActionIDs.Length, MqEventLog.EventLogLevel.Full);

                    for (int i = 0; i < arrActionIDs.Length; i++)
                    {
                        // Filtering the open recordset to one action ID and testing EOF checks
                        // whether that action is already queued, without a query per action.
                        rs.Filter = "[nActionID]=" + arrActionIDs[i];
                        if (rs.EOF)
                        {
                            object[] arrFields = new object[5];
                            object[] arrData = new object[5];

                            arrFields[0] = "nID";
                            arrFields[1] = "nActionID";
                            arrFields[2] = "nOrder";
                            arrFields[3] = "nStatus";
                            arrFields[4] = "nCompositeID";

                            arrData[0] = execID;
                            arrData[1] = arrActionIDs[i];
                            arrData[2] = 0;
                            arrData[3] = execMode;
                            // The composite ID is asked for with a filter of nID=execID before
                            // each insert, so it is worked out within this exec group.
                            arrData[4] = MqCenUtils.GetNewID(actionsDat.MQDataStore.GetConnection(ref ReturnCode), "tblActionExec", "nCompositeID", "nID=" + execID);
                            
                            MqEventLog.LogInformation("MqHRITActionExec.AddActionsToExecTable, Add action " + arrActionIDs[i] + " to the table", MqEventLog.EventLogLevel.Full);
                            // AddNew with field and value arrays saves the row at once, without a
                            // separate Update call.
                            rs.AddNew(arrFields, arrData);
                        }
                        else
                        {
                            MqEventLog.LogInformation("MqHRITActionExec.AddActionsToExecTable, Action " + arrActionIDs[i] + " already exists in table", MqEventLog.EventLogLevel.Full);
                        }
                    }
                    rs.Close();
                }
                MqEventLog.LogInformation("MqHRITActionExec.AddActionsToExecTable, Done AddActionsToExecTable", MqEventLog.EventLogLevel.Full);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// Only actions in ActionInProgress are touched; Script, Email and ADChange actions fall to
        /// the default case and are not updated here.
        /// </summary>
        private void UpdateActiveActions(MqActionCol actions, VNDataStore actionsDB, VNProject project, 
            string userName, string password, string sessionInfo, string hdProject, string cmProject, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In UpdateActiveActions", MqEventLog.EventLogLevel.Full);
                foreach (VNAction action in actions)
                {
                    if (action.ExecStatus == VNAction.ExecutionStatus.ActionInProgress)
                    {
                        switch (action.ActionTypeID)
                        {
                            case (int)VNAction.ActionType.Manual:	//  Manual
                                {
                                    // The status reported by the project decides completion; the
                                    // in-memory action is changed as well, so StartNextActions
                                    // sees the new status in the same cycle.
                                    if (VNAction.ExecutionStatus.ExecutionComplete == action.GetStatus(project))
                                    {
                                        action.ExecStatus = VNAction.ExecutionStatus.ExecutionComplete;
                                        action.ExecEnd = DateTime.Now;
                                        action.Save(actionsDB.MQDataStore);
                                    }

                                    MqManual manual = new MqManual();
                                    // Runs for every in-progress manual action, whether or not it
                                    // was just found complete.
                                    manual.HandleActionUpdated(action, actionsDB, project);
                                }
                                break;
                            case (int)VNAction.ActionType.Approval:	//  Approval
                                {
                                    MqApproval approval = new MqApproval();
                                    // The project is passed by reference, so the approval handler
                                    // may replace the VNProject that the later steps use.
                                    approval.HandleApprovalUpdated(action, actionsDB, ref project, session);
                                }
                                break;
                            case (int)VNAction.ActionType.CM:	//  CM
                                {
                                    // A ticket ID above zero means StartAction has already created
                                    // the change ticket; actions with no ticket are skipped until
                                    // one exists.
                                    if (action.TicketID > 0)
                                    {
                                        MqCMTicket CMTicket = new MqCMTicket();
                                        CMTicket.HandleUpdateChangeMgmtTicket(action, actionsDB.MQDataStore, userName, password, sessionInfo, cmProject);
                                    }
                                }
                                break;
                            case (int)VNAction.ActionType.HD:	//  HD
                                {
                                    // Same rule for help desk actions: without a ticket there is
                                    // nothing to update.
                                    if (action.TicketID > 0)
                                    {
                                        MqHDTicket HDTicket = new MqHDTicket();
                                        HDTicket.HandleUpdateHelpDeskTicket(action, actionsDB, userName, password, sessionInfo, hdProject);
                                    }
                                }
                                break;

                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// Starts actions in chain order: an action starts either when it heads a chain, with
        /// PrevAction 0, or when its predecessor is in the collection and is ExecutionComplete; in
        /// both cases it must be ReadyForExecution and its EarliestStartDate must have passed.
        /// </summary>
        private bool StartNextActions(MqCensusSessionCore session, MqActionCol actions, VNDataStore actionsDB, VNProject project, string userName, string password, string sessionInfo, string hdProject, string cmProject)
        {
            try
            {
                // Uses the ActExecMode setting as a string, defaulting to ReadyForExecution's
                // number as text; this is a different setting from the one AddActionsToExecTable
                // reads.
                string execMode = new ConfigurationItemManager(session).GetSettingValue(ConfigurationItemManager.Setting.ActExecMode);
                if (execMode == "")
                    execMode = ((int)VNAction.ExecutionStatus.ReadyForExecution).ToString();

                foreach (VNAction action in actions)
                {
                    if (action != null)
                    {
                        //	find first action to execute
                        if (action.PrevAction == 0 && action.ExecStatus == VNAction.ExecutionStatus.ReadyForExecution && action.EarliestStartDate <= DateTime.Now)
                        {
                            //	start action
                            StartAction(session.CenSessionApp, action, actionsDB.MQDataStore, project.MqProject, userName, password, sessionInfo, hdProject, cmProject, execMode);
                        }
                        else
                            if (action.ExecStatus == VNAction.ExecutionStatus.ReadyForExecution && actions.Exists(action.PrevAction) && 
                                    actions.Item(action.PrevAction).ExecStatus == VNAction.ExecutionStatus.ExecutionComplete && 
                                    action.EarliestStartDate <= DateTime.Now)
                        {
                            // For example, action 21 with PrevAction 20 starts only once action 20
                            // shows ExecutionComplete; an action whose predecessor is not in the
                            // loaded collection is never started here.
                            StartAction(session.CenSessionApp, action, actionsDB.MQDataStore, project.MqProject, userName, password, sessionInfo, hdProject, cmProject, execMode);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Sends the action to the handler for its type and returns that handler's result; unknown
        /// types and ticket actions that already have a ticket return false.
        /// </summary>
        private bool StartAction(IMqCenApp cenApp, VNAction action, CMqDataStore actionsDB, CMqProject project, string userName, string password, 
            string sessionInfo, string hdProject, string cmProject, string execMode)
        {
            try
            {
                bool actionStarted = false;
                MqEventLog.LogInformation("In StartAction for action #" + action.ID + " (Type " + action.ActionTypeID + ")", MqEventLog.EventLogLevel.Debug);

                switch (action.ActionTypeID)
                {
                        // Help Desk ticket type
                    case (int)VNAction.ActionType.HD:
					    // A help desk ticket is created only when none exists; later progress on
					    // it is tracked by UpdateActiveActions.
					    if (action.TicketID <= 0)
					    {
						    //	create help desk ticket
						    MqHDTicket HDTicket = new MqHDTicket();
						    actionStarted = HDTicket.HandleCreateHelpDeskTicket(cenApp, action, actionsDB, project, userName, 
                                password, sessionInfo, hdProject, execMode);
					    }
					    break;

                    case (int)VNAction.ActionType.CM:
					    // Same rule for change management: a ticket is created only once.
					    if (action.TicketID <= 0)
					    {
						    //	create change management ticket
						    MqCMTicket CMTicket = new MqCMTicket();
						    actionStarted = CMTicket.HandleCreateChangeMgmtTicket(cenApp, action, actionsDB, project, userName, 
                                password, sessionInfo, cmProject, execMode);
					    }

                        break;

                    case (int)VNAction.ActionType.Script:
					    {
						    MqCommand command = new MqCommand();
						    // Script actions are run here and are not followed up by
						    // UpdateActiveActions.
						    actionStarted = command.HandleRunCommand(cenApp, project, action, actionsDB, execMode);
					    }
					    break;

                    case (int)VNAction.ActionType.Email:
					    {
						    MqEmail mqemail = new MqEmail();
						    actionStarted = mqemail.HandleSendEmail(cenApp, project, action, actionsDB, execMode);
					    }
					    break;

                    case (int)VNAction.ActionType.Manual:
					    {
						    MqManual manual = new MqManual();
						    actionStarted = manual.HandleStartManualAction
							    (cenApp, action, actionsDB, project, execMode);
					    }
					    break;

                    case (int)VNAction.ActionType.Approval:
                        {
                            MqApproval approval = new MqApproval();
                            actionStarted = approval.HandleStartApprovalAction(cenApp, action, actionsDB, project, execMode);
                        }
                        break;

                    case (int)VNAction.ActionType.ADChange:
                        {
                            MqActiveDirectory ADTask = new MqActiveDirectory();
                            // Active Directory tasks are sent with the same arguments as script
                            // and email actions.
                            actionStarted = ADTask.HandleADTask(cenApp, project, action, actionsDB, execMode);
                        }
                        break;

                    default:
                        break;
                }

                return actionStarted;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Reads the integration settings into the ref parameters; the session file path is built
        /// only when a web session folder is configured, otherwise sessionInfo stays "".
        /// </summary>
        private void GetConnectionSettings(MqCensusSessionCore session, ref string sessionInfo, ref string hdProject, ref string cmProject, ref string userName, ref string password)
        {
            try
            {
                ConfigurationItemManager settings = new ConfigurationItemManager(session);
                
                string path = settings.GetSettingValue(ConfigurationItemManager.Setting.WebSessionPath);
                if (path != "")
                {
                    // Path.Combine adds a separator only if needed, e.g. a folder "C:\\web" gives
                    // "C:\\web\\censession.xml".
                    path = Path.Combine(path, "censession.xml");
                }

                sessionInfo = path;
                hdProject = settings.GetSettingValue(ConfigurationItemManager.Setting.HDProjectName);
                cmProject = settings.GetSettingValue(ConfigurationItemManager.Setting.CMProjectName);
                userName = settings.GetSettingValue(ConfigurationItemManager.Setting.WebToolsUser);
                password = settings.GetSettingValue(ConfigurationItemManager.Setting.WebToolsPassword);
            }
            catch (Exception ex)
            {
                // Unlike the other helpers this rethrows, because LogError returns the exception,
                // so callers cannot carry on with half-read settings.
                throw MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// Moves asset resources to their next status once their linked actions are finished: for
        /// provisioning, resources not yet provisioned or deprovisioning become PROVISIONED; for
        /// deprovisioning, those in DEPROVISIONING become DEPROVISIONED.
        /// </summary>
        private bool SetResourceProvisionedStatus(MqCensusSessionCore session, VNDataStore resDatDB, VNDataStore actDatDB, actionEventType type, int empID)
        {
            try
            {
                MqEventLog.LogInformation("In SetResourceProvisionedStatus, type=" + type, MqEventLog.EventLogLevel.Debug);

                MqEnumsHRIT.ProvisioningStatus statusTest = MqEnumsHRIT.ProvisioningStatus.PROVISIONED;

                // A null Status counts as not yet provisioned, because SQL NOT IN never matches
                // NULL and so needs the explicit IS NULL test.
                string statusExpression = "(([Status] NOT IN (" + (int)statusTest + ", "
                    + (int)MqEnumsHRIT.ProvisioningStatus.DEPROVISIONED + ", " + (int)MqEnumsHRIT.ProvisioningStatus.DEPROVISIONING + ")) OR "
                    + "[Status] IS NULL)";

                if (type == actionEventType.deprovisioning)
                {
                    statusTest = MqEnumsHRIT.ProvisioningStatus.DEPROVISIONED;
                    statusExpression = "([Status]=" + (int)MqEnumsHRIT.ProvisioningStatus.DEPROVISIONING + ")";
                }

                // The left joins keep resources with no actions or no employee link, giving null
                // nActID or nEmpID in those rows; only ASSET resources shown in the summary are
                // picked.
                string sql = "SELECT [tblDts].[nID], [tblActRes].[nActID], [tblEmpRes].[nEmpID] FROM (([tblDts]"
                    + " LEFT JOIN [tblActRes] ON [tblDts].[nID] = [tblActRes].[nResID])"
                    + " LEFT JOIN [tblEmpRes] ON [tblDts].[nID] = [tblEmpRes].[nResID])"
                    + " WHERE ((" + statusExpression + ") AND [nUsageType] = " 
                    + (int)MqEnumsHRIT.ResourceType.ASSET + " AND [tShowInSummary]='-1')";
                
                if (empID > 0)
                {
                    sql = sql + " AND [tblEmpRes].[nEmpID]=" + empID;
                }

                MqEventLog.LogInformation("sql=" + sql, MqEventLog.EventLogLevel.Debug);
                DataSet ds = resDatDB.ExecuteQuery(sql);

                // Nothing is changed when the resource project does not exist, since
                // SetResourceStatus needs it to write the status.
                if (ds != null && ds.Tables[0].Rows.Count > 0 && session.Projects.Exists(RESOURCE_PROJECT_ID))
                {
                    // the joins give a row for each action and assignment of a resource: handle each resource once
                    List<int> handled = new List<int>();
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        int iResID = VNDataRow.GetL(row, "nID");
                        int iEmpID = VNDataRow.GetL(row, "nEmpID");
                        MqApproval myApproval = new MqApproval();

                        //See if all hiring approval actions are complete
                        if (!handled.Contains(iResID) && (!(type == actionEventType.provisioning ) || (myApproval.AllHiringApprovalActionsAreComplete(iEmpID, actDatDB))))
                        {
                            handled.Add(iResID);
                            // A null nActID comes from the left join when the resource has no
                            // linked actions, so nothing is pending and its status can be set
                            // directly.
                            if (row.IsNull("nActID")) // no actions
                            {
                                MqEventLog.LogInformation("No actions for " + iResID, MqEventLog.EventLogLevel.Debug);
                                SetResourceStatus(iResID, (int)statusTest, session);
                            }
                            else // there are actions, check for if terminated
                            {
                                MqEventLog.LogInformation("There are actions for " + iResID, MqEventLog.EventLogLevel.Debug);
                                // Passing 0 as the resource status lets GetActionIDsForResource
                                // choose its query by comparing that value with UNASSIGNED.
                                if (ActionsAreTerminatedForResource(iResID, resDatDB, actDatDB, 0) == true)
                                {
                                    MqEventLog.LogInformation("All actions for " + iResID + " are terminated", MqEventLog.EventLogLevel.Debug);
                                    SetResourceStatus(iResID, (int)statusTest, session);
                                }
                            }

                        }

                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns the delimited IDs of actions linked to a resource through tblActRes, or "" on
        /// none or error.
        /// </summary>
        private string GetActionIDsForResource(int resourceID, int resourceStatus, VNDataStore resDatDB, string delim)
        {
            try
            {
                string actionIDs = "";

                string sql = "";
                // For UNASSIGNED every linked action is taken; otherwise the join to tblDts keeps
                // the actions only if the resource's own Status equals the given value.
                if (resourceStatus == (int)MqEnumsHRIT.ResourceStatus.UNASSIGNED)
                {
                    sql = "SELECT [nActID] FROM [tblActRes] WHERE [nResID] = " + resourceID;
                }
                else
                {
                    sql = "SELECT [nActID] FROM [tblActRes] LEFT JOIN [tblDts] ON [tblActRes].[nResID] = [tblDts].[nID] WHERE [nResID] = "
                        + resourceID + " AND [Status] = " + resourceStatus;
                }

                int[] ids = resDatDB.Execute_GetIDs(sql);
                if (ids != null)
                {
                    actionIDs = string.Join(delim, ids);
                }

                return actionIDs;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return "";
            }
        }

        /// <summary>
        /// Decides whether the resource's linked actions are all finished; it returns true when
        /// there are no linked actions or no exec row of theirs has a status other than
        /// ExecutionComplete.
        /// </summary>
        private bool ActionsAreTerminatedForResource(int resourceID, VNDataStore resDatDB, VNDataStore actionsDat, int resourceStatus)
        {
            // Declared outside the try so the catch can log the failing SQL.
            string sql = "";
            try
            {
                bool terminated = false;

                string actionIDs = GetActionIDsForResource(resourceID, resourceStatus, resDatDB, ",");
                MqEventLog.LogInformation("actionIDs for " + resourceID + "=" + actionIDs, MqEventLog.EventLogLevel.Debug);

                if (actionIDs != "")
                {
                    // Only existing exec rows are counted, so a linked action that was never
                    // queued does not hold the resource back; e.g. actions 3 and 9 with only 3
                    // queued and complete give a count of 0.
                    sql = "SELECT Count([nActionID]) FROM [tblActionExec] WHERE [nActionID] IN(" + actionIDs + ") AND [nStatus]<>"
                        + ((int)VNAction.ExecutionStatus.ExecutionComplete).ToString("d");

                    if (MqCenUtils.IfNullL(actionsDat.ExecuteScalar(sql)) != 0)
                    {
                        terminated = false;
                    }
                    else
                    {
                        terminated = true;
                    }
                }
                else
                {
                    terminated = true;
                }
                return terminated;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("SQL:" + sql);
                MqEventLog.LogError(MqException.Wrap(ex));
                // On error it returns false, so the caller leaves the resource status unchanged.
                return false;
            }
        }

        /// <summary>
        /// Writes a provisioning status to one asset. DEPROVISIONED also releases the asset, clears
        /// request fields and may flag physical assets for deletion; assets not flagged then get
        /// their actions created.
        /// </summary>
        private bool SetResourceStatus(int resourceID, int resStatus, MqCensusSessionCore session)
        {
            try
            {
                bool setToBeDeleted = false;
                // The numeric project ID is cast to the template enum to fetch the assets project.
                VNProject oAssetsProj = session.Projects.Get((VNProject.ProjTemplate)RESOURCE_PROJECT_ID);

                FieldValueCollection fldVals = new FieldValueCollection(oAssetsProj);
                
                MqEventLog.LogInformation("In SetResourceStatus for " + resourceID, MqEventLog.EventLogLevel.Full);
                fldVals.Add(Asset.DtsFields.ProvisioningStatus, resStatus);
                // Only a DEPROVISIONED status adds the release fields; every other status writes
                // just the provisioning status.
                if (resStatus == (int)MqEnumsHRIT.ProvisioningStatus.DEPROVISIONED)
                {
                    // clear the allocated to
                    fldVals.Add(Asset.DtsFields.Allocated_To_Person, "");

                    // set available and unavailable
                    fldVals.Add(Asset.DtsFields.Status, (int)MqEnumsHRIT.AssetStatus.UNALLOCATED);
                    // clear any deprovision request values
                    GetDeprovRequestVals(oAssetsProj, fldVals);

                    // if there is an option to set the person for deletion, check the configitem and set the asset as needed
                    if (GetResourceStatus(resourceID, oAssetsProj) == (int)MqEnumsHRIT.ResourceSubType.PHYSICAL
                        && session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.HGHRITSetDeprovisionedPhysAssetDelete) == MqUtilsNET.YesNo.Values.eYes)
                    {
                        // The flag is stored as the text of the TRUE value, and setToBeDeleted
                        // then stops action creation below.
                        fldVals.Add(Asset.DtsFields.To_Be_Deleted, ((int)MqEnumsHRIT.Boolean.TRUE).ToString());
                        setToBeDeleted = true;
                    }
                }

                MqEventLog.LogInformation("Call update with " + fldVals + " for " + resourceID, MqEventLog.EventLogLevel.Full);
                // All collected field values are written in one update of this single record.
                oAssetsProj.Records.Update(new int[] { resourceID }, fldVals);

                // create the asset's actions only when it is not set to be deleted
                if (resStatus == (int)MqEnumsHRIT.ProvisioningStatus.DEPROVISIONED && setToBeDeleted == false)
                {
                    CMqAsset assetClass = new CMqAsset();
                    assetClass.Initialize(session.CenSessionApp);
                    // Runs after the update, so the actions are created for the asset in its
                    // released state.
                    assetClass.CreateActions(resourceID);
                }

                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns true when the employee has at least one job row whose status is null or not
        /// TERMINATED; because the ended job was already marked, this asks whether another job is
        /// still active.
        /// </summary>
        private bool EmployeeHasActiveJobs(int employeeID, VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                bool result = false;
                string table = GetJobTable(session);

                // select jobs where this employee's employment status is not terminated
                string sql = "SELECT * FROM [" + table + "] WHERE [nID]=" + employeeID 
                    + " AND ([Employment_Status] IS NULL OR [Employment_Status] <> "
                    + (int)MqEnumsHRIT.EmploymentStatus.TERMINATED + ")";

                DataSet ds = usersDB.ExecuteQuery(sql);
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    result = true;
                }

                return result;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Queues deprovisioning for each resource linked to the employee under the given role
        /// value; jobID may hold a position, title, department or unit value, all checked against
        /// the same nRoleID column.
        /// </summary>
        private bool TerminateJobResources(VNDataStore resourcesDat, VNDataStore actionsDat, int empID, int jobID, MqCensusSessionCore session)
        {
            try
            {
                // select all the ids of assets and people assigned to the employee via its driving job or role
                string empResSql = "SELECT [nResID] FROM [tblEmpRes] WHERE [nEmpID]=" + empID 
                    + " AND nRoleID = " + jobID;

                // A null result from the query means nothing is queued, but true is still
                // returned.
                int[] resIDs = resourcesDat.Execute_GetIDs(empResSql);
                if (resIDs != null)
                {
                    foreach (int resID in resIDs)
                    {
                        // pass 5 here for resstatus of de-provisioned so that we pick up all pending, awating, processing actions
                        AddActionsToBeExecutedByResource(resourcesDat, actionsDat, resID, (int)MqEnumsHRIT.ResourceStatus.DEPROVISIONED,
                            actionEventType.deprovisioning, session);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }


        /// <summary>
        /// Checks for a non-terminated job of the employee with the same value in the named role
        /// column; the column name is put into the SQL as given, so it must be a real column of the
        /// job table.
        /// </summary>
        private bool EmployeeHasOtherJobsSameRole(int employeeID, int roleID, string roleFieldName, VNDataStore usersDB, MqCensusSessionCore session)
        {
            try
            {
                bool result = false;
                string table = GetJobTable(session);
                string sql = "SELECT * FROM [" + table + "] WHERE [" + roleFieldName + "]=" + roleID 
                    + " AND [nID]=" + employeeID + " AND ([Employment_Status] IS NULL OR [Employment_Status]<>" 
                    + (int)MqEnumsHRIT.EmploymentStatus.TERMINATED + ")";

                DataSet ds = usersDB.ExecuteQuery(sql);
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    result = true;
                }

                return result;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// A setting equal to SINGLE_ROW_FOR_EMPLOYEE's number as text selects tblUser; any other
        /// value, empty included, selects tblUser_Employment.
        /// </summary>
        private string GetJobTable(MqCensusSessionCore session)
        {
            string jobDataSource = new ConfigurationItemManager(session).GetSettingValue(ConfigurationItemManager.Setting.WebJobDataSource);

            string table = "";
            if (jobDataSource == ((int)MqEnumsHRIT.WebJobDataSource.SINGLE_ROW_FOR_EMPLOYEE).ToString())
            {
                table = "tblUser";
            }
            else // multiple
            {
                table = "tblUser_Employment";
            }

            return table;
        }

        /// <summary>
        /// Adds an empty value to fldVals for each field ID listed by the choice-table filter of
        /// Visible_Request_Fields, so that the following update clears those request fields.
        /// </summary>
        private void GetDeprovRequestVals(VNProject oAssetsProj, FieldValueCollection fldVals)
        {
            try
            {
                CyneZo.Field oField = oAssetsProj.Fields.GetFirstField("Visible_Request_Fields", CyneZo.TableRelationshipType.eSubTable);
                if (oField != null)
                {
                    string sChoiceWhere = oField.ChoiceTable_Where;

                    // The filter text is appended directly after the table name, so it must carry
                    // its own leading space and WHERE keyword.
                    if (sChoiceWhere != "")
                    {
                        //	Get the IDs of the text fields that could have deprov request values
                        string sql = "SELECT [" + Constants.FLD_DTS_FIELDS_ID + "] FROM [tblDtsFields]" + sChoiceWhere;
                        // The query runs against the project database store, and the DataTable is
                        // disposed once the IDs have been read.
                        using (DataTable dt = oAssetsProj.DataStore(CyneZo.VNDataStore.DataStoreType.ProjectDb).ExecuteQuery(sql).Tables[0])
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                string sFullRef = row[Constants.FLD_DTS_FIELDS_ID].ToString();
                                
                                if (sFullRef != "")
                                {
                                    fldVals.Add(sFullRef, "");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the update goes on without clearing the request
                // fields.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads Asset_Sub_Status as a number; an empty value gives 0, and text that int.Parse
        /// rejects is caught and also gives 0.
        /// </summary>
        private int GetResourceStatus(int iAssetID, VNProject oAssetsProj)
        {
            try
            {
                string sValue = GetValueOfField(iAssetID, oAssetsProj.Fields.GetFirstField("Asset_Sub_Status", CyneZo.TableRelationshipType.eSubTable), oAssetsProj);
                MqEventLog.LogInformation("sValue for " + iAssetID + " is " + sValue);
                if (sValue == "")
                    return 0;

                return int.Parse(sValue);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
            
        }

        /// <summary>
        /// Reads one value by record ID, using the field's name as both the column and the table
        /// name and the field's own store type to choose the datastore.
        /// </summary>
        private string GetValueOfField(int iID, CyneZo.Field oField, VNProject oProject)
        {
            try
            {
                string value = "";

                string sql = "SELECT [" + oField.Name + "] FROM [" + oField.Name + "] WHERE [nID]=" + iID;

                DataSet ds = oProject.DataStore(oField.TableDSType).ExecuteQuery(sql);

                if (ds != null)
                {
                    // Only the first row is read; with no row, the index throws and the catch
                    // returns "".
                    value = CyneZo.VNDataRow.Get(ds.Tables[0].Rows[0], oField.Name);
                }
                return value;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }

    }
}
