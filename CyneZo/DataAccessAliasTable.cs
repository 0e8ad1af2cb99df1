/*
 * Reads alias rows for a choice table from a companion table named after it with an _Alias suffix,
 * turning each row into an AliasTable. The datastore and table name are fixed at construction, and
 * MatchValue builds its query through the QueryHelper instance kept on the object.
 */
namespace CyneZo
{
    using MqDBTools404;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;

    public class DataAccessAliasTable : IDAC<AliasTable>
    {
        private const string NameColumn = "tName";
        private const string ForeignIdColumn = "nId";
        private CMqDataStoreCollection _dataStoreCollection;
        private cenDataStoreType _cenDataStoreType;

        private string _TableName;

        public VNDataStore VNDataStore { get; set; }
        public SQLStatementBuilder QueryHelper { get; set; }
        public AliasTable Data { get; set; }

        public DataAccessAliasTable(VNDataStore vNDataStore, string tableName)
        {
            this.QueryHelper = new SQLStatementBuilder();
            this.VNDataStore = vNDataStore;
            this._TableName = tableName;
        }

        public void Delete()
        {
            throw new NotImplementedException();
        }

        public AliasTable FindEntityById(int id)
        {
            throw new NotImplementedException();
        }

        public int Insert()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Selects rows where queryField equals filter; with the tableName Colours, the table read
        /// is Colours_Alias.
        /// </summary>
        public IEnumerable<AliasTable> MatchValue(string queryField, string filter)
        {
            IList<AliasTable> result = new List<AliasTable>();
            try
            {
                this.QueryHelper.SelectAll(this._TableName + "_Alias");
                this.QueryHelper.AddEqualCondition(queryField, filter);

                using (var dataSet = this.VNDataStore.ExecuteQuery(this.QueryHelper.ToString()))
                {
                    if (dataSet.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow item in dataSet.Tables[0].Rows)
                        {
                            // Each row's nId text goes through Convert.ToInt32, so a null or
                            // non-numeric id throws FormatException, which the catch passes on.
                            result.Add(new AliasTable { Id = Convert.ToInt32(item[ForeignIdColumn].ToString()), Name = item[NameColumn].ToString() });
                        }
                    }
                    else
                    {
                        // No matching rows yields null rather than an empty list, so callers must
                        // check for null.
                        result = null;
                    }
                }
            }
            catch (Exception)
            {

                // Rethrows unchanged, keeping the original stack trace.
                throw;
            }

            return result;
        }

        public IEnumerable<AliasTable> Query(string queryField, string orderField, OrderDirection direction, int indexFrom, int count, string filter)
        {
            throw new NotImplementedException();
        }

        public void Update()
        {
            throw new NotImplementedException();
        }
    }
}
