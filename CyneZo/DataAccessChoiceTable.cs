/*
 * Reads every row of one choice table into ChoiceValue objects that hold only ID and name, logging
 * the SQL and the row count at the Detailed level.
 */
namespace CyneZo
{
    using MqDBTools404;
    using MqUtilsNET;
    using System;
    using System.Collections.Generic;
    using System.Data;

    public class DataAccessChoiceTable
    {
        private CMqDataStoreCollection _dataStoreCollection;
        private cenDataStoreType _cenDataStoreType;

       
        private DataAccessAliasTable _dataAccessAliasTable;
        private string _tableName;
        public IChoiceValue Data { get; set; }
        public VNDataStore VNDataStore { get; set; }
        public SQLStatementBuilder QueryHelper { get; set; }
        public String WhereConditions { get; set; }
        public DataAccessChoiceTable(VNDataStore vNDataStore, string tableName)
        {
            this.QueryHelper = new SQLStatementBuilder();
            this.VNDataStore = vNDataStore;
            // Builds an alias reader for the same datastore and table; its rows come from the
            // table name plus _Alias.
            this._dataAccessAliasTable = new DataAccessAliasTable(vNDataStore, tableName);
            this._tableName = tableName;
        }

        /// <summary>
        /// Selects all rows without filtering; an empty table gives an empty list, unlike
        /// DataAccessAliasTable.MatchValue, which returns null.
        /// </summary>
        public IEnumerable<IChoiceValue> GetAll()
        {
            List<IChoiceValue> result = new List<IChoiceValue>();
            this.QueryHelper.SelectAll(this._tableName);
            MqEventLog.LogInformation("DataAccesChoiceTable.GetAll sql:" + this.QueryHelper.ToString(), MqEventLog.EventLogLevel.Detailed);
            using (var dataSet = this.VNDataStore.ExecuteQuery(this.QueryHelper.ToString()))
            {
                MqEventLog.LogInformation("DataAccesChoiceTable.GetAll Rows Count:" + dataSet.Tables[0].Rows.Count, MqEventLog.EventLogLevel.Detailed);
                if (dataSet.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow item in dataSet.Tables[0].Rows)
                    {
                        // Reads the fixed nID and tName columns; a null or non-numeric nID makes
                        // Convert.ToInt32 throw FormatException, which is not caught.
                        result.Add(new ChoiceValue { ID = Convert.ToInt32(item[ChoiceValue.FLD_ID].ToString()), Name = item[ChoiceValue.FLD_NAME].ToString() });
                    }
                }
  
            }
            return result;
        }

    }
}
