/*
 * VNAction wraps one row of the join between tblActionExec and tblDts. It copies the IDs, status
 * and dates when it is built and keeps the row so that other columns can be read later. Start and
 * Complete set the status and a timestamp, then Save writes them back to tblActionExec, keyed by
 * both execution ID and action ID. MqActionCol.Load runs that join with an optional filter, in
 * execution order, and builds one VNAction per row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqDBTools404;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// One execution of an action: a row of tblActionExec with its action (tblDts of the actions data store).
    /// </summary>
    public class VNAction
    {
        public enum ExecutionStatus
        {
            Unknown = 0,
            ReadyForExecution = 1,
            ActionInProgress = 2,
            ExecutionComplete = 3
        }

        public enum ActionType
        {
            HD = 1,
            CM = 2,
            Script = 3,
            Email = 4,
            Manual = 5,
            Approval = 6,
            ADChange = 7
        }

        /// <summary>
        /// Kept so that Get can read any action column after construction.
        /// </summary>
        private readonly DataRow _row;

        internal VNAction(DataRow row)
        {
            _row = row;
            // nID here is the action's ID from tblDts.*, because Load renames the execution row's
            // nID to ExecID.
            ID = VNDataRow.GetL(row, "nID");
            ExecID = VNDataRow.GetL(row, "ExecID");
            ActionTypeID = VNDataRow.GetL(row, "Action_Type");
            PrevAction = VNDataRow.GetL(row, "Prev_Action");
            EarliestStartDate = VNDataRow.GetD(row, "Earliest_Start");
            // A number outside the enum is kept as an unnamed ExecutionStatus value.
            ExecStatus = (ExecutionStatus)VNDataRow.GetL(row, "nStatus");
            TicketID = VNDataRow.GetL(row, "nTicketID");
            ExecStart = VNDataRow.GetD(row, "dExecStart");
            ExecEnd = VNDataRow.GetD(row, "dExecEnd");
        }

        public int ID { get; }
        public int ExecID { get; }
        /// <summary>The action's type: a value of ActionType.</summary>
        public int ActionTypeID { get; }
        public int PrevAction { get; }
        public DateTime EarliestStartDate { get; }
        public ExecutionStatus ExecStatus { get; set; }
        public int TicketID { get; set; }
        public DateTime ExecStart { get; set; }
        public DateTime ExecEnd { get; set; }

        /// <summary>A column of the action's record.</summary>
        internal string Get(string column)
        {
            return VNDataRow.Get(_row, column);
        }

        /// <summary>
        /// The status that a person gave the action in the actions project (Action_Status).
        /// </summary>
        public ExecutionStatus GetStatus(VNProject project)
        {
            // Reads Action_Status from the actions project's store. This is separate from the
            // execution status nStatus.
            return (ExecutionStatus)project.DataStore(VNDataStore.DataStoreType.Action)
                .GetRow("SELECT [Action_Status] FROM [tblDts] WHERE [nID] = " + ID).GetL("Action_Status");
        }

        public void Save(CMqDataStore actionsDB)
        {
            // Matching both the execution ID and the action ID limits the update to this
            // execution. Dates equal to MinValue are written as NULL.
            new VNDataStore(actionsDB).ExecuteNonQuery("UPDATE [tblActionExec] SET [nStatus] = " + (int)ExecStatus + ", [nTicketID] = " + TicketID
                + ", [dExecStart] = " + DateLiteral(ExecStart) + ", [dExecEnd] = " + DateLiteral(ExecEnd)
                + " WHERE [nID] = " + ExecID + " AND [nActionID] = " + ID);
        }

        internal bool Start(CMqDataStore actionsDB)
        {
            ExecStatus = ExecutionStatus.ActionInProgress;
            // Uses local time.
            ExecStart = DateTime.Now;
            Save(actionsDB);
            return true;
        }

        internal bool Complete(CMqDataStore actionsDB)
        {
            ExecStatus = ExecutionStatus.ExecutionComplete;
            ExecEnd = DateTime.Now;
            Save(actionsDB);
            return true;
        }

        private static string DateLiteral(DateTime date)
        {
            // Uses a 24-hour pattern with seconds. MinValue, which GetD gives for a null, is
            // turned back into NULL.
            return date == DateTime.MinValue ? "NULL" : "'" + date.ToString("yyyy-MM-dd HH:mm:ss") + "'";
        }
    }

    /// <summary>
    /// The executions of actions, each with its action.
    /// </summary>
    public class MqActionCol : IEnumerable<VNAction>
    {
        private readonly List<VNAction> _actions = new List<VNAction>();

        /// <summary>
        /// Clears before loading, so the list holds only this query's rows. The where argument is
        /// SQL without the WHERE keyword.
        /// </summary>
        public void Load(string where, VNDataStore actionsDB, VNDataStore usersDB)
        {
            _actions.Clear();
            // Rows are ordered by execution ID, then nOrder, then nCompositeID, and that order is
            // the enumeration order.
            string sql = "SELECT [tblActionExec].[nID] AS [ExecID], [nStatus], [nTicketID], [dExecStart], [dExecEnd], [tblDts].*"
                + " FROM [tblActionExec] INNER JOIN [tblDts] ON [tblDts].[nID] = [tblActionExec].[nActionID]"
                + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where) + " ORDER BY [tblActionExec].[nID], [nOrder], [nCompositeID]";
            foreach (DataRow row in actionsDB.ExecuteQuery(sql).Tables[0].Rows)
            {
                _actions.Add(new VNAction(row));
            }
        }

        public bool Exists(int actionID)
        {
            // Matches the action ID, not the execution ID.
            return _actions.Exists(a => a.ID == actionID);
        }

        public VNAction Item(int actionID)
        {
            // Returns the first execution of that action and throws when there is none, so check
            // Exists first.
            return _actions.First(a => a.ID == actionID);
        }

        public IEnumerator<VNAction> GetEnumerator()
        {
            return _actions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
