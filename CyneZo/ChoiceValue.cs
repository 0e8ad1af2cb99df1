/*
 * Holds one choice (ID, name, sort position and dependent value), reads it from a row using fixed
 * column names, and writes changes back to the parent ChoiceTable's source table.
 */
using MqDBTools404;
using MqUtilsNET;

namespace CyneZo
{
    public class ChoiceValue : IChoiceValue
    {
        public const string FLD_NAME = "tName";
        public const string FLD_ID = "nID";
        public const string FLD_SORT_ID = "nChoiceID";
        public const string FLD_DEPENDENT_ID = "nDependentFieldID";
        public const string FLD_SHORT_NAME = "Short_Name";

        public int ID { get; set; }
        public int SortID { get; set; }
        public string Name { get; set; }
        public int DependentValue { get; set; }

        /// <summary>
        /// Reads the fixed nID, tName, nChoiceID and nDependentFieldID columns, whatever IDField or
        /// NameField the parent table uses.
        /// </summary>
        public bool Load(VNDataRow dr)
        {
            bool bRetVal = false;

            this.ID = dr.GetL(FLD_ID);
            this.Name = dr.Get(FLD_NAME);
            this.SortID = dr.GetL(FLD_SORT_ID);
            this.DependentValue = dr.GetL(FLD_DEPENDENT_ID);
            bRetVal = true;

            return bRetVal;
        }

        /// <summary>
        /// Sets only the non-zero or non-empty fields of newChoice and matches the row by this
        /// object's current ID, so the ID itself can be changed; DependentValue is never updated.
        /// </summary>
        public bool Update(ChoiceValue newChoice, ChoiceTable parentTable)
        {
            //update the value in the choice table db
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Start_Update(parentTable.SourceTableName);
            if (newChoice.ID != 0) {
                sql.AddUpdateSet(FLD_ID, newChoice.ID);
            }
            if (!string.IsNullOrEmpty(newChoice.Name)) {
                sql.AddUpdateSet(FLD_NAME, newChoice.Name);
            }
            if (newChoice.SortID != 0) {
                sql.AddUpdateSet(FLD_SORT_ID, newChoice.SortID);
            }
            sql.AddEqualCondition(FLD_ID, ID);

            parentTable.ChoicesDataStore.ExecuteScalar(sql);

            return true;
        }
    }
}
