/*
 * Wraps database access in two classes. CMqDataStore opens an ADODB connection on first use and
 * reuses it until Close releases it. CMqLookupValCol reads ID and name pairs through that
 * connection and finds an ID by name. Lookups need Initialize, then Load, then GetFirstIDFromName.
 */
using System;
using System.Collections.Generic;

namespace MqDBTools404
{
    public enum cenDataStoreType
    {
        cenDSTypeUnknown = 0
    }

    public enum cenDSProviderType
    {
        cenDSProviderSQLServer = 1,
        cenDSProviderAccess = 2
    }

    public enum cenDSConnectionReturnEnum
    {
        cenDSConnectionOK = 0,
        cenDSConnectionFailed = 1
    }

    /// <summary>
    /// A data store: one database and the connection to it.
    /// </summary>
    public class CMqDataStore
    {
        private ADODB.Connection _connection;

        public CMqDataStore(string databaseName, string connectionString)
        {
            DatabaseName = databaseName;
            ConnectionString = connectionString;
        }

        public string DatabaseName { get; }
        public string ConnectionString { get; }

        public cenDSProviderType ProviderType
        {
            // Always reports SQL Server, whatever the connection string.
            get => cenDSProviderType.cenDSProviderSQLServer;
        }

        public ADODB.Connection GetConnection(ref cenDSConnectionReturnEnum returnCode)
        {
            try
            {
                // _connection is set only after Open succeeds, so a failed attempt leaves it null
                // and the next call tries again.
                if (_connection == null)
                {
                    var connection = new ADODB.Connection();
                    connection.Open(ConnectionString);
                    _connection = connection;
                }
                returnCode = cenDSConnectionReturnEnum.cenDSConnectionOK;
            }
            catch (Exception)
            {
                // The failure code is set before the exception is rethrown, so the caller gets
                // both.
                returnCode = cenDSConnectionReturnEnum.cenDSConnectionFailed;
                throw;
            }
            return _connection;
        }

        public void Close()
        {
            // Closing a store that never connected does nothing; clearing the field makes the next
            // GetConnection reconnect.
            _connection?.Close();
            _connection = null;
        }
    }

    public class CMqDataStoreCollection : Dictionary<int, CMqDataStore>
    {
    }

    /// <summary>
    /// The ID and name pairs of a lookup table.
    /// </summary>
    public class CMqLookupValCol
    {
        private CMqDataStore _dataStore;
        private string _table;
        private string _idField;
        private readonly List<KeyValuePair<int, string>> _values = new List<KeyValuePair<int, string>>();

        public void Initialize(ref CMqDataStore dataStore, ref string table, ref string idField)
        {
            _dataStore = dataStore;
            _table = table;
            // A null or empty ID field falls back to nID.
            _idField = string.IsNullOrEmpty(idField) ? "nID" : idField;
        }

        public void Load()
        {
            _values.Clear();
            cenDSConnectionReturnEnum returnCode = cenDSConnectionReturnEnum.cenDSConnectionOK;
            // The table must have a tName column; the affected-row count is not used.
            ADODB.Recordset rs = _dataStore.GetConnection(ref returnCode).Execute("SELECT [" + _idField + "], [tName] FROM [" + _table + "]", out object affected);
            for (; !rs.EOF; rs.MoveNext())
            {
                // Convert.ToInt32 throws on a null ID, while Convert.ToString turns a null name
                // into "".
                _values.Add(new KeyValuePair<int, string>(Convert.ToInt32(rs.Fields[0].Value), Convert.ToString(rs.Fields[1].Value)));
            }
        }

        /// <summary>
        /// The ID of the first value with this name (0 if none), and its index (-1 if none).
        /// </summary>
        public int GetFirstIDFromName(ref string name, ref int index)
        {
            string wanted = name;
            // The ref parameter is copied because a lambda can't capture it; the match is ordinal
            // and ignores case, in load order, so with (4, "Oslo") and (9, "oslo") the name "OSLO"
            // gives index 0.
            index = _values.FindIndex(value => string.Equals(value.Value, wanted, StringComparison.OrdinalIgnoreCase));
            // With no match, index is -1 and the ID returned is 0.
            return index < 0 ? 0 : _values[index].Key;
        }
    }
}
