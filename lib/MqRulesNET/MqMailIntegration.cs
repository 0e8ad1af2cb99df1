/*
 * Ties a project to POP3 mailboxes whose mail turns into project records. MqMailIntegrationManager
 * reads the project's rows of tblMailIntegrations from the session's Definition store into a
 * collection keyed by row ID. Each MqMailIntegration copies its settings from that row and looks
 * up its password in tblSettings. It also maps the subject, body and sender to the field IDs the
 * row names. ProcessMail creates the record and may move the stored timestamp forward. Each UID's
 * progress is kept as a status row in tblRecentlySeenEmails, which the Mark methods replace by
 * deleting and then inserting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// A project's mail integration: a POP3 box whose new mail becomes records of the project.
    /// </summary>
    public interface IMqMailIntegration
    {
        string Name { get; }
        string EMailAddress { get; }
        bool Enabled { get; }
        DateTime TimeStamp { get; }
        string PopHost { get; }
        int PopPort { get; }
        string PopUser { get; }
        string PopPassword { get; }
        /// <summary>
        /// Returns whether a record was created.
        /// </summary>
        bool ProcessMail(MqEMail mail, bool enableTimestampLogic, bool enableRecentActivityLogging);
        List<string> GetRecentlySeenEmails();
        ArrayList GetUnprocessedEmails();
        void MarkRecentlySeenEmailAsProcessed(string uid, DateTime messageDate, DateTime utcDate);
        void MarkRecentlySeenEmailAsFailed(string uid, DateTime messageDate, DateTime utcDate);
        /// <summary>
        /// This overload records the failure with no dates.
        /// </summary>
        void MarkRecentlySeenEmailAsFailed(string uid);
    }

    public interface IMqMailIntegrationCollection
    {
        /// <summary>The integrations' IDs.</summary>
        int[] Keys { get; }
        IMqMailIntegration GetItem(int key);
    }

    /// <summary>
    /// The mail integrations of a project: rows of tblMailIntegrations in the definition data store.
    /// </summary>
    public class MqMailIntegrationManager
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public MqMailIntegrationManager(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        public IMqMailIntegrationCollection GetMailIntegrations()
        {
            var collection = new MqMailIntegrationCollection();
            // Loads every integration of the project, whether Enabled is set or not.
            DataSet rows = _session.DataStore(VNDataStore.DataStoreType.Definition).ExecuteQuery("SELECT * FROM [tblMailIntegrations] WHERE [nProjectID] = " + _project.ID);
            foreach (DataRow row in rows.Tables[0].Rows)
            {
                // The indexer overwrites, so rows with the same nID leave only the last one.
                collection.Items[VNDataRow.GetL(row, "nID")] = new MqMailIntegration(_session, _project, row);
            }
            return collection;
        }
    }

    public class MqMailIntegrationCollection : IMqMailIntegrationCollection
    {
        /// <summary>
        /// A SortedDictionary, so Keys come out in ascending ID order.
        /// </summary>
        internal readonly SortedDictionary<int, IMqMailIntegration> Items = new SortedDictionary<int, IMqMailIntegration>();

        public int[] Keys
        {
            get
            {
                // Keys are copied into a new array, so changing it doesn't touch the collection.
                var keys = new int[Items.Count];
                Items.Keys.CopyTo(keys, 0);
                return keys;
            }
        }

        public IMqMailIntegration GetItem(int key)
        {
            // A key that is not in the collection throws KeyNotFoundException.
            return Items[key];
        }
    }

    /// <summary>
    /// One mail integration. The e-mails it has seen are rows of tblRecentlySeenEmails, each unprocessed, processed or failed.
    /// </summary>
    public class MqMailIntegration : IMqMailIntegration
    {
        /// <summary>
        /// These numbers are what nStatus holds in tblRecentlySeenEmails.
        /// </summary>
        private enum SeenStatus
        {
            Unprocessed = 0,
            Processed = 1,
            Failed = 2
        }

        private readonly VNProject _project;
        private readonly VNDataStore _store;
        private readonly int _id;
        /// <summary>
        /// Maps a target field ID to the function that takes its text from an e-mail.
        /// </summary>
        private readonly Dictionary<int, Func<MqEMail, string>> _targetFields = new Dictionary<int, Func<MqEMail, string>>();

        internal MqMailIntegration(MqCensusSessionCore session, VNProject project, DataRow row)
        {
            _project = project;
            // The same Definition store of the session holds the integration rows, the settings
            // and the seen e-mails.
            _store = session.DataStore(VNDataStore.DataStoreType.Definition);
            _id = VNDataRow.GetL(row, "nID");
            Name = VNDataRow.Get(row, "tName");
            EMailAddress = VNDataRow.Get(row, "tEMailAddress");
            Enabled = VNDataRow.GetB(row, "fEnabled");
            TimeStamp = VNDataRow.GetD(row, "dTimeStamp");
            PopHost = VNDataRow.Get(row, "tPopHost");
            PopPort = VNDataRow.GetL(row, "nPopPort");
            PopUser = VNDataRow.Get(row, "tPopUser");
            var password = new SQLStatementBuilder();
            password.Select("tValue", "tblSettings");
            password.AddEqualCondition("tName", VNDataRow.Get(row, "tPasswordSetting"));
            // The password is the tValue of the tblSettings row named by tPasswordSetting, not a
            // value on the integration row.
            PopPassword = _store.ExecuteScalar(password).IfNull();
            // If two columns name the same field, the later assignment wins: with the subject and
            // body fields both 7, field 7 gets the body.
            _targetFields[VNDataRow.GetL(row, "nSubjectField")] = m => m.Subject;
            _targetFields[VNDataRow.GetL(row, "nBodyField")] = m => m.Body;
            _targetFields[VNDataRow.GetL(row, "nSenderField")] = m => m.From;
            // A column left at 0 adds key 0, which is dropped here; this must come after all three
            // assignments.
            _targetFields.Remove(0);
        }

        public string Name { get; }
        public string EMailAddress { get; }
        public bool Enabled { get; }
        public DateTime TimeStamp { get; private set; }
        public string PopHost { get; }
        public int PopPort { get; }
        public string PopUser { get; }
        public string PopPassword { get; }

        /// <summary>
        /// Makes the e-mail a new record of the project: its subject, body and sender into the fields the integration names.
        /// The caller checks the timestamp and marks the e-mail as seen; with the timestamp logic, a later message date moves the timestamp forward.
        /// </summary>
        public bool ProcessMail(MqEMail mail, bool enableTimestampLogic, bool enableRecentActivityLogging)
        {
            var values = new FieldValueCollection(_project);
            foreach (KeyValuePair<int, Func<MqEMail, string>> target in _targetFields)
            {
                // Field IDs are passed as text, as the string-keyed Add expects.
                values.Add(target.Key.ToString(), target.Value(mail));
            }
            // A positive record ID means the record was created and is what the method reports.
            int recordID = _project.Records.Add(values);
            MqEventLog.LogInformation("E-mail integrated into record " + recordID + " of project [" + _project.Name + "].", MqEventLog.EventLogLevel.Verbose);
            // The timestamp moves only for a created record whose message date is later, both in
            // memory and in tblMailIntegrations.
            if (enableTimestampLogic && recordID > 0 && mail.MessageDate > TimeStamp)
            {
                TimeStamp = mail.MessageDate;
                var sql = new SQLStatementBuilder();
                sql.Start_Update("tblMailIntegrations");
                // Stored to whole seconds, so fractions of a second are dropped.
                sql.AddUpdateSet("dTimeStamp", TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"));
                sql.AddEqualCondition("nID", _id);
                _store.ExecuteNonQuery(sql);
            }
            return recordID > 0;
        }

        public List<string> GetRecentlySeenEmails()
        {
            // A null status adds no status condition, so UIDs of every status are returned.
            return SeenUIDs(null);
        }

        public ArrayList GetUnprocessedEmails()
        {
            // Only unprocessed UIDs, copied into an ArrayList of strings.
            return new ArrayList(SeenUIDs(SeenStatus.Unprocessed));
        }

        public void MarkRecentlySeenEmailAsProcessed(string uid, DateTime messageDate, DateTime utcDate)
        {
            Mark(uid, SeenStatus.Processed, messageDate, utcDate);
        }

        public void MarkRecentlySeenEmailAsFailed(string uid, DateTime messageDate, DateTime utcDate)
        {
            Mark(uid, SeenStatus.Failed, messageDate, utcDate);
        }

        public void MarkRecentlySeenEmailAsFailed(string uid)
        {
            Mark(uid, SeenStatus.Failed, null, null);
        }

        private List<string> SeenUIDs(SeenStatus? status)
        {
            var sql = new SQLStatementBuilder();
            sql.Select("tUID", "tblRecentlySeenEmails");
            sql.AddEqualCondition("nIntegrationID", _id);
            if (status.HasValue)
            {
                sql.AddEqualCondition("nStatus", (int)status.Value);
            }
            var uids = new List<string>();
            foreach (DataRow row in _store.ExecuteQuery(sql).Tables[0].Rows)
            {
                uids.Add(VNDataRow.Get(row, "tUID"));
            }
            return uids;
        }

        /// <summary>
        /// The delete runs before the insert, so after this call the UID has a single row for this
        /// integration with the new status and dates.
        /// </summary>
        private void Mark(string uid, SeenStatus status, DateTime? messageDate, DateTime? utcDate)
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Delete("tblRecentlySeenEmails");
            sql.AddEqualCondition("nIntegrationID", _id);
            sql.AddEqualCondition("tUID", uid);
            _store.ExecuteNonQuery(sql);
            sql = new SQLStatementBuilder();
            sql.Start_Insert("tblRecentlySeenEmails");
            sql.AddInsertField("nIntegrationID", _id);
            sql.AddInsertField("tUID", uid);
            sql.AddInsertField("dMessageDate", messageDate?.ToString("yyyy-MM-dd HH:mm:ss"));
            sql.AddInsertField("dUTCDate", utcDate?.ToString("yyyy-MM-dd HH:mm:ss"));
            sql.AddInsertField("nStatus", (int)status);
            // FinishInsert comes after the last AddInsertField and before the statement is run.
            sql.FinishInsert();
            _store.ExecuteNonQuery(sql);
        }
    }

    /// <summary>Whether the service's scan may go on.</summary>
    public interface IMqServiceThread
    {
        bool Running { get; }
    }

    public interface IMqServiceControl
    {
        void StopService();
    }
}
