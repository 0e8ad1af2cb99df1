/*
 * Holds the handlers for each action type. Each handler starts or completes a VNAction, and that
 * writes its execution status to tblActionExec. Manual and approval actions only start here and
 * complete later, once their record shows a status or Approval; script, e-mail and directory
 * handlers do the work, then complete. Ticket handlers write a ticket in another project under a
 * session of their own, then complete the action when that ticket has a Close_Date. ExpiredAssets
 * and VNAssetMgr find resources in the assets project and queue their actions, while CMqAsset
 * copies the action templates of an asset type into actions linked to the asset.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.Net.Mail;
using CyneZo;
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// A manual action: started, then completed when a person sets its status to complete.
    /// </summary>
    public class MqManual
    {
        public bool HandleStartManualAction(IMqCenApp cenApp, VNAction action, CMqDataStore actionsDB, CMqProject project, string execMode)
        {
            // Start marks the action in progress, stamps its start time, saves it and returns
            // true.
            return action.Start(actionsDB);
        }

        /// <summary>
        /// Shows the execution status on the action's record.
        /// </summary>
        public void HandleActionUpdated(VNAction action, VNDataStore actionsDB, VNProject project)
        {
            // Writes the status number onto the action's record; for example, ActionInProgress
            // writes 2.
            actionsDB.ExecuteNonQuery("UPDATE [tblDts] SET [Exec_Status] = " + (int)action.ExecStatus + " WHERE [nID] = " + action.ID);
        }
    }

    /// <summary>
    /// An approval action: started, then completed when the approver answers (Approval set).
    /// </summary>
    public class MqApproval
    {
        public bool HandleStartApprovalAction(IMqCenApp cenApp, VNAction action, CMqDataStore actionsDB, CMqProject project, string execMode)
        {
            return action.Start(actionsDB);
        }

        public void HandleApprovalUpdated(VNAction action, VNDataStore actionsDB, ref VNProject project, MqCensusSessionCore session)
        {
            // Any nonzero Approval counts as answered. A missing row reads as 0, so the action
            // stays open.
            if (actionsDB.GetRow("SELECT [Approval] FROM [tblDts] WHERE [nID] = " + action.ID).GetL("Approval") != 0)
            {
                action.Complete(actionsDB.MQDataStore);
            }
        }

        /// <summary>
        /// Whether every provisioning approval action of the employee has completed.
        /// </summary>
        public bool AllHiringApprovalActionsAreComplete(int employeeID, VNDataStore actionsDB)
        {
            // Counts this employee's approval actions for the provisioning event that are not yet
            // complete. Only the answer 0 returns true, which also holds when the employee has no
            // such actions.
            string sql = "SELECT COUNT(*) FROM [tblActionExec] INNER JOIN [tblDts] ON [tblDts].[nID] = [tblActionExec].[nActionID]"
                + " WHERE [Employee_ID] = " + employeeID + " AND [Action_Type] = " + (int)VNAction.ActionType.Approval
                + " AND [Event_Type] = " + (int)actionEventType.provisioning + " AND [nStatus] <> " + (int)VNAction.ExecutionStatus.ExecutionComplete;
            return actionsDB.ExecuteScalar(sql).IfNullL() == 0;
        }
    }

    /// <summary>
    /// A script action: runs its command; complete when the command succeeds.
    /// </summary>
    public class MqCommand
    {
        public bool HandleRunCommand(IMqCenApp cenApp, CMqProject project, VNAction action, CMqDataStore actionsDB, string execMode)
        {
            string command = action.Get("Command");
            // The platform decides which shell runs the command.
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            // sh takes the command as one quoted argument; cmd.exe /s takes it as written between the outer quotes
            var info = new ProcessStartInfo(unix ? "/bin/sh" : "cmd.exe", (unix ? "-c \"" + command.Replace("\"", "\\\"") : "/s /c \"" + command) + "\"")
            {
                // The command runs directly in the chosen shell, not through the OS shell. On
                // Unix, echo "hi" becomes -c "echo \"hi\"".
                UseShellExecute = false
            };
            using (Process process = Process.Start(info))
            {
                // Waits with no timeout, so the handler blocks until the command ends.
                process.WaitForExit();
                // On a nonzero exit code the failure is logged, false is returned and the action's
                // status is not changed.
                if (process.ExitCode != 0)
                {
                    MqEventLog.LogWarning("MqCommand.HandleRunCommand, action " + action.ID + ": '" + command + "' exited with " + process.ExitCode);
                    return false;
                }
            }
            // Reached only after exit code 0.
            return action.Complete(actionsDB);
        }
    }

    /// <summary>
    /// An e-mail action: sends its message through the SMTP server of the settings.
    /// </summary>
    public class MqEmail
    {
        public bool HandleSendEmail(IMqCenApp cenApp, CMqProject project, VNAction action, CMqDataStore actionsDB, string execMode)
        {
            ConfigurationItemManager settings = project.Project.Session.Settings;
            // The port setting is converted with IfNullL.
            using (var smtp = new SmtpClient(settings.GetSettingValue(ConfigurationItemManager.Setting.SMTPServer), settings.GetSettingValue(ConfigurationItemManager.Setting.SMTPPort).IfNullL()))
            {
                // Sends synchronously. If sending throws, the exception propagates and the action
                // is not completed.
                smtp.Send(settings.GetSettingValue(ConfigurationItemManager.Setting.EmailFrom), action.Get("Email_To"), action.Get("Email_Subject"), action.Get("Email_Body"));
            }
            return action.Complete(actionsDB);
        }
    }

    /// <summary>
    /// A directory change: sets an attribute of an account in the directory of the settings.
    /// </summary>
    public class MqActiveDirectory
    {
        public bool HandleADTask(IMqCenApp cenApp, CMqProject project, VNAction action, CMqDataStore actionsDB, string execMode)
        {
            ConfigurationItemManager settings = project.Project.Session.Settings;
            using (var root = new DirectoryEntry(settings.GetSettingValue(ConfigurationItemManager.Setting.ADServerPath),
                settings.GetSettingValue(ConfigurationItemManager.Setting.ADUser), settings.GetSettingValue(ConfigurationItemManager.Setting.ADPassword)))
            using (var searcher = new DirectorySearcher(root, "(|(sAMAccountName=" + action.Get("AD_Account") + ")(uid=" + action.Get("AD_Account") + "))"))
            {
                // The filter matches an account whose sAMAccountName or uid equals AD_Account.
                // FindOne returns the first match only.
                SearchResult found = searcher.FindOne();
                if (found == null)
                {
                    MqEventLog.LogWarning("MqActiveDirectory.HandleADTask, account not found: " + action.Get("AD_Account"));
                    return false;
                }
                DirectoryEntry entry = found.GetDirectoryEntry();
                // Setting Value replaces any values the attribute already has with this single
                // value.
                entry.Properties[action.Get("AD_Attribute")].Value = action.Get("AD_Value");
                // Nothing is written to the directory until CommitChanges.
                entry.CommitChanges();
            }
            return action.Complete(actionsDB);
        }
    }

    /// <summary>
    /// Resources (assets and people) past their expiration date: their de-provisioning actions are queued.
    /// </summary>
    public class ExpiredAssets
    {
        public void TriggerActions(MqCensusSessionCore session)
        {
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            VNDataStore resourcesDat = assets.DataStore(VNDataStore.DataStoreType.MQSys);
            // Picks resources whose expiration date is earlier than the database server's current
            // time and that are still PROVISIONED.
            int[] expired = resourcesDat.Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [Expiration_Date] < CURRENT_TIMESTAMP AND [Status] = "
                + (int)MqEnumsHRIT.ProvisioningStatus.PROVISIONED);
            // Each expired resource gets its deprovisioning actions queued, through a new
            // MqHRITActionExec each time.
            foreach (int resourceID in expired)
            {
                new MqHRITActionExec().AddActionsToBeExecutedByResource(resourcesDat.MQDataStore, assets.DataStore(VNDataStore.DataStoreType.Action).MQDataStore,
                    resourceID, (int)MqEnumsHRIT.ResourceStatus.UNASSIGNED, actionEventType.deprovisioning, session);
            }
        }
    }

    /// <summary>
    /// Requests to provision or de-provision a resource (Request_Type): the resource's actions of that event are queued.
    /// </summary>
    public class VNAssetMgr
    {
        public void HandlePendingRequests(MqCensusSessionCore session)
        {
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            VNDataStore resourcesDat = assets.DataStore(VNDataStore.DataStoreType.MQSys);
            // Request_Type is cast to actionEventType, so 1 queues provisioning actions and 2
            // queues deprovisioning actions.
            foreach (System.Data.DataRow row in resourcesDat.ExecuteQuery("SELECT [nID], [Request_Type] FROM [tblDts] WHERE [Request_Type] > 0").Tables[0].Rows)
            {
                int resourceID = VNDataRow.GetL(row, "nID");
                new MqHRITActionExec().AddActionsToBeExecutedByResource(resourcesDat.MQDataStore, assets.DataStore(VNDataStore.DataStoreType.Action).MQDataStore,
                    resourceID, (int)MqEnumsHRIT.ResourceStatus.UNASSIGNED, (actionEventType)VNDataRow.GetL(row, "Request_Type"), session);
                // Clearing the request after its actions are queued keeps the next run from
                // queueing them again.
                resourcesDat.ExecuteNonQuery("UPDATE [tblDts] SET [Request_Type] = NULL WHERE [nID] = " + resourceID);
            }
        }
    }
}

namespace MqCenX20
{
    /// <summary>
    /// The assets of the assets project.
    /// </summary>
    public class CMqAsset
    {
        private MqCensusSessionCore _session;

        public void Initialize(IMqCenApp cenApp)
        {
            // Reuses cenApp as the session when it already is one. Otherwise it wraps cenApp in a
            // new session.
            _session = cenApp as MqCensusSessionCore ?? new MqCensusSessionCore(cenApp);
        }

        /// <summary>
        /// Creates the asset's own actions: a copy of each action template of its asset type, linked to the asset.
        /// </summary>
        public void CreateActions(int resourceID)
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            VNDataStore resourcesDat = assets.DataStore(VNDataStore.DataStoreType.MQSys);
            VNDataStore actionsDat = assets.DataStore(VNDataStore.DataStoreType.Action);
            // Looks up the resource's asset type, which selects the templates to copy.
            int assetType = new DBTable(resourcesDat, "tblDts").GetRecordValue(resourceID, "nID", "Asset_Type").IfNullL();
            foreach (int templateID in actionsDat.Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [Template_Asset_Type] = " + assetType))
            {
                // The new ID is the current maximum plus 1, computed again for each template.
                int actionID = new DBTable(actionsDat, "tblDts").GetMax("nID", "") + 1;
                // Copies the listed columns of the template into a new row under the new ID.
                // Template_Asset_Type is not among them, so the copy is not matched as a template
                // later.
                actionsDat.ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [tName], [Event_Type], [Action_Type], [Command], [Email_To], [Email_Subject], [Email_Body],"
                    + " [AD_Account], [AD_Attribute], [AD_Value]) SELECT " + actionID + ", [tName], [Event_Type], [Action_Type], [Command], [Email_To], [Email_Subject],"
                    + " [Email_Body], [AD_Account], [AD_Attribute], [AD_Value] FROM [tblDts] WHERE [nID] = " + templateID);
                // Links the new action to the resource in tblActRes of the resources store.
                resourcesDat.ExecuteNonQuery("INSERT INTO [tblActRes] ([nActID], [nResID]) VALUES (" + actionID + ", " + resourceID + ")");
            }
        }
    }
}

namespace MqCensusWeb65
{
    /// <summary>
    /// A help-desk ticket for an action, in the project that the Census web tools session opens.
    /// </summary>
    public class MqHDTicket
    {
        /// <summary>
        /// The tickets project in a session of its own, which the caller closes once the ticket is written or read; null if there is none.
        /// </summary>
        private static VNProject OpenTicketsProject(string userName, string password, string sessionInfo, string ticketsProject)
        {
            var session = new MqCensusSessionCore();
            VNProject tickets = session.OpenTrustedSession(userName, sessionInfo, password) ? session.Projects.Get(ticketsProject) : null;
            // When no project is found, the session is closed here, so callers only close it when
            // a project came back.
            if (tickets == null)
            {
                session.CloseSession();
            }
            return tickets;
        }

        public bool HandleCreateHelpDeskTicket(IMqCenApp cenApp, MqHRITActionExec.VNAction action, CMqDataStore actionsDB, CMqProject project,
            string userName, string password, string sessionInfo, string hdProject, string execMode)
        {
            VNProject tickets = OpenTicketsProject(userName, password, sessionInfo, hdProject);
            if (tickets == null)
            {
                MqEventLog.LogWarning("MqHDTicket, no project '" + hdProject + "' for the ticket of action " + action.ID);
                return false;
            }
            VNDataStore ticketsDB = tickets.DataStore(tickets.TableDSType);
            // The ticket ID is the current maximum plus 1.
            int ticketID = new DBTable(ticketsDB, tickets.Table).GetMax(DBTable.DEFAULT_FLD_ID, "") + 1;
            var sql = new SQLStatementBuilder();
            sql.Start_Insert(tickets.Table);
            sql.AddInsertField(DBTable.DEFAULT_FLD_ID, ticketID);
            sql.AddInsertField("tName", action.Get("tName"));
            sql.AddInsertField("Employee_ID", action.Get("Employee_ID").IfNullL());
            // Must come before ExecuteNonQuery, because GetSQL returns the text built here.
            sql.FinishInsert();
            ticketsDB.ExecuteNonQuery(sql);
            tickets.Session.CloseSession();
            // Start saves the action, which writes this ticket ID to nTicketID.
            action.TicketID = ticketID;
            return action.Start(actionsDB);
        }

        /// <summary>
        /// Completes the action when its ticket is closed (Close_Date set).
        /// </summary>
        public void HandleUpdateHelpDeskTicket(MqHRITActionExec.VNAction action, VNDataStore actionsDB, string userName, string password, string sessionInfo, string hdProject)
        {
            VNProject tickets = OpenTicketsProject(userName, password, sessionInfo, hdProject);
            if (tickets == null)
            {
                return;
            }
            string closeDate = new DBTable(tickets.DataStore(tickets.TableDSType), tickets.Table).GetRecordValue(action.TicketID, DBTable.DEFAULT_FLD_ID, "Close_Date").IfNull();
            tickets.Session.CloseSession();
            // Any non-empty Close_Date counts as closed. An empty one leaves the action in
            // progress.
            if (closeDate != "")
            {
                action.Complete(actionsDB.MQDataStore);
            }
        }
    }

    /// <summary>
    /// A change-management ticket: a ticket in the change-management project.
    /// </summary>
    public class MqCMTicket
    {
        public bool HandleCreateChangeMgmtTicket(IMqCenApp cenApp, MqHRITActionExec.VNAction action, CMqDataStore actionsDB, CMqProject project,
            string userName, string password, string sessionInfo, string cmProject, string execMode)
        {
            // Takes the help-desk path, but with the change-management project name.
            return new MqHDTicket().HandleCreateHelpDeskTicket(cenApp, action, actionsDB, project, userName, password, sessionInfo, cmProject, execMode);
        }

        public void HandleUpdateChangeMgmtTicket(MqHRITActionExec.VNAction action, CMqDataStore actionsDB, string userName, string password, string sessionInfo, string cmProject)
        {
            // Wraps the CMqDataStore in a VNDataStore because the help-desk handler takes one.
            new MqHDTicket().HandleUpdateHelpDeskTicket(action, new VNDataStore(actionsDB), userName, password, sessionInfo, cmProject);
        }
    }
}
