/*
 * Holds the definition of one data field: where it is stored, its data type and size, captions,
 * choice-table settings and display flags. A definition is filled by copying a Field, from a
 * DeclaredDtsField, or from a database row whose columns are named by the FLD_NAME_ constants. It
 * can be written out as a query string keyed by the numeric FLD_ID_ constants. Several property
 * setters fill related values, so the order of assignments matters: setting ID fills an empty
 * bound control name, setting Caption fills an empty label caption, and choosing SingleChoice
 * forces the data size to 3. EscapeFieldName is a separate static helper that replaces
 * non-alphanumeric characters in a name.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using MqUtilsNET;

namespace CyneZo
{
    public class DtsFieldDef
    {
        /// <summary>
        /// Numeric keys that ToString uses to label each value in the query string; passing some of
        /// them to ToString keeps only those entries.
        /// </summary>
        public const int FLD_ID_ID = 1;
        public const int FLD_ID_TABLE_NAME = 2;
        public const int FLD_ID_TABLE_DS_TYPE = 3;
        public const int FLD_ID_NAME = 4;
        public const int FLD_ID_DATA_VIEW_ID = 5;
        public const int FLD_ID_DATA_TYPE = 6;
        public const int FLD_ID_DATA_SIZE = 7;
        public const int FLD_ID_CAPTION = 8;
        public const int FLD_ID_CHOICE_ORDER = 9;
        public const int FLD_ID_REQUIRED = 10;
        public const int FLD_ID_VALUE_TABLE = 11;
        public const int FLD_ID_VALUE_TABLE_DS_TYPE = 12;
        public const int FLD_ID_ENABLED = 13;
        public const int FLD_ID_KEEP_HISTORY = 14;
        public const int FLD_ID_CAN_QUERY_BY = 15;
        public const int FLD_ID_EDITABLE = 17;
        public const int FLD_ID_VISIBLE = 18;
        public const int FLD_ID_RELATED_FIELD = 19;
        public const int FLD_ID_LABEL_CAPTION = 20;
        public const int FLD_ID_ALIAS_SOURCE_TABLE = 21;
        public const int FLD_ID_BOUND_CTRL = 22;
        public const int FLD_ID_TAB_ID = 23;
        public const int FLD_ID_WHERE = 24;
        public const int FLD_ID_INC_IN_DEF_RPTS = 25;
        public const int FLD_ID_REL_TYPE = 26;
        public const int FLD_ID_CONTAINER_TYPE = 27;
        public const int FLD_ID_CONTROL_TYPE = 28;
        public const int FLD_ID_VALUE_TABLE_ID_FIELD = 29;
        public const int FLD_ID_VALUE_TABLE_NAME_FIELD = 30;
        public const int FLD_ID_GID = 31;

        public enum JSONPropertyMapping
        {
            ID = 1,
            GID = 2,
            Caption = 3
        }

        /// <summary>
        /// Database column names that LoadFromDatarow reads; nID and tName also serve as the
        /// default ID and name columns of a choice table.
        /// </summary>
        public const string FLD_NAME_ID = "nID";
        public const string FLD_NAME_TABLE_NAME = "tTableName";
        public const string FLD_NAME_TABLE_DS_TYPE = "nTableDSType";
        public const string FLD_NAME_NAME = "tName";
        public const string FLD_NAME_DATA_VIEW_ID = "nDataViewID";
        public const string FLD_NAME_DATA_TYPE = "nDataType";
        public const string FLD_NAME_DATA_SIZE = "nDataSize";
        public const string FLD_NAME_CAPTION = "tCaption";
        public const string FLD_NAME_CHOICE_ORDER = "fChoiceOrder";
        public const string FLD_NAME_REQUIRED = "fRequired";
        public const string FLD_NAME_VALUE_TABLE = "tFieldValuesTable";
        public const string FLD_NAME_VALUE_TABLE_DS_TYPE = "nValueTableDSType";
        public const string FLD_NAME_ENABLED = "fEnabled";
        public const string FLD_NAME_KEEP_HISTORY = "fKeepHistory";
        public const string FLD_NAME_CAN_QUERY_BY = "fCanQueryBy";
        public const string FLD_NAME_EDITABLE = "fEditable";
        public const string FLD_NAME_VISIBLE = "fVisible";
        public const string FLD_NAME_RELATED_FIELD = "nRelatedField";
        public const string FLD_NAME_LABEL_CAPTION = "tLabelCaption";
        public const string FLD_NAME_ALIAS_SOURCE_TABLE = "tAliasSourceTable";
        public const string FLD_NAME_BOUND_CTRL = "tBoundControlName";
        public const string FLD_NAME_TAB_ID = "nDestinationTabID";
        public const string FLD_NAME_WHERE = "tWhere";
        public const string FLD_NAME_INC_IN_DEF_RPTS = "fIncludeInDefaultReports";
        public const string FLD_NAME_REL_TYPE = "nRelationshipType";
        public const string FLD_NAME_CONTAINER_TYPE = "nContainerType";
        public const string FLD_NAME_CONTROL_TYPE = "nControlType";
        public const string FLD_NAME_VALUE_TABLE_ID_FIELD = "tValueTableIDFld";
        public const string FLD_NAME_VALUE_TABLE_NAME_FIELD = "tValueTableNameFld";

        /// <summary>
        /// Column holding the stored GID; LoadFromDatarow keeps it in GID_DB and uses Caption as
        /// GID when it is empty.
        /// </summary>
        public const string FLD_GID = "tOrigCaption";

        public const string FIELD_DELIMITER = "&";
        public const string VALUE_DELIMITER = "=";

        /// <summary>
        /// Stays 1 unless copied or loaded.
        /// </summary>
        public int DataViewID = 1;
        public string AliasSourceTable;
        private string _boundControlName;
        public bool CanQueryBy;
        public int ContainerType;
        public int ControlType;
        public bool EditableInFieldEditor;
        public bool Enabled;
        private string _caption;
        private int _dataSize;
        private DataType _dataType;
        private int _ID;
        public string Name;
        public string ChoiceTable;
        public VNDataStore.DataStoreType ChoiceTable_DSType;
        public string ChoiceTable_IDField;
        public string ChoiceTable_NameField;
        public string ChoiceTable_Where;
        public bool ChoiceTable_ChoiceOrder;
        public bool KeepHistory;
        private string _labelCaption;
        /// <summary>
        /// GID is the identifier in effect, while GID_DB keeps what the row held, which may be
        /// empty.
        /// </summary>
        public string GID;
        public string GID_DB;
        public int RelatedField;
        public TableRelationshipType RelationshipType;
        public bool Required;
        public VNDataStore.DataStoreType TableDSType;
        public string Table;
        public int TabID;
        public bool Visible;

        public DtsFieldDef()
        {
        }

        /// <summary>
        /// Copies every value from an existing Field through the same setters used elsewhere, so
        /// their side effects apply.
        /// </summary>
        public DtsFieldDef(Field copyFromField)
        {
            CopyFrom(copyFromField);
        }

        /// <summary>
        /// ID is set first, so BoundControlName becomes the ID as text (42 gives '42'). A non-empty
        /// GID is used as Caption, LabelCaption and GID together; otherwise those stay unset.
        /// </summary>
        public DtsFieldDef(DeclaredDtsField copyFromField)
        {
            ID = copyFromField.ID;
            Name = copyFromField.Name;
            if (!string.IsNullOrEmpty(copyFromField.GID))
            {
                Caption = copyFromField.GID;
                LabelCaption = copyFromField.GID;
                GID = copyFromField.GID;
            }
        }

        /// <summary>
        /// Order matters here. BoundControlName is copied before ID, so the ID setter only fills it
        /// when the source had none. DataSize is copied before DataType, so a SingleChoice source
        /// ends with size 3 whatever its own size was. Caption is copied before LabelCaption, so
        /// the source's label caption replaces any value that Caption filled in.
        /// </summary>
        public void CopyFrom(Field copyFromField)
        {
            AliasSourceTable = copyFromField.AliasSourceTable;
            BoundControlName = copyFromField.BoundControlName;
            CanQueryBy = copyFromField.CanQueryBy;
            Caption = copyFromField.Caption;
            ChoiceTable = copyFromField.ChoiceTable;
            ChoiceTable_Where = copyFromField.ChoiceTable_Where;
            ChoiceTable_ChoiceOrder = copyFromField.ChoiceTable_ChoiceOrder;
            ChoiceTable_DSType = copyFromField.ChoiceTable_DSType;
            ChoiceTable_IDField = copyFromField.ChoiceTable_IDField;
            ChoiceTable_NameField = copyFromField.ChoiceTable_NameField;
            ControlType = copyFromField.ControlType;
            ContainerType = copyFromField.ContainerType;
            DataViewID = copyFromField.DataViewID;
            DataSize = copyFromField.DataSize;
            DataType = copyFromField.DataType;
            EditableInFieldEditor = copyFromField.EditableInFieldEditor;
            Enabled = copyFromField.Enabled;
            GID = copyFromField.GID;
            GID_DB = copyFromField.GID_DB;
            ID = copyFromField.ID;
            LabelCaption = copyFromField.LabelCaption;
            KeepHistory = copyFromField.KeepHistory;
            Name = copyFromField.Name;
            RelatedField = copyFromField.RelatedField;
            RelationshipType = copyFromField.RelationshipType;
            Required = copyFromField.Required;
            TabID = copyFromField.TabID;
            Table = copyFromField.Table;
            TableDSType = copyFromField.TableDSType;
            Visible = copyFromField.Visible;
        }

        /// <summary>
        /// Reads one definition from a row with the FLD_NAME_ columns. A null row leaves the object
        /// unchanged. A missing column or failed conversion is logged, and values assigned before
        /// it keep their new state while the rest stay as they were.
        /// </summary>
        internal void LoadFromDatarow(System.Data.DataRow row)
        {
            try
            {
                if (row != null)
                {
                    Name = row[FLD_NAME_NAME].IfNull();
                    ID = row[FLD_NAME_ID].IfNullL();
                    Caption = row[FLD_NAME_CAPTION].IfNull();
                    Table = row[FLD_NAME_TABLE_NAME].IfNull();
                    // Enum values are cast straight from the stored integers with no range check.
                    RelationshipType = (TableRelationshipType) row[FLD_NAME_REL_TYPE].IfNullL();
                    TableDSType = (VNDataStore.DataStoreType) row[FLD_NAME_TABLE_DS_TYPE].IfNullL();
                    DataType = (DataType) row[FLD_NAME_DATA_TYPE].IfNullL();
                    ChoiceTable_Where = row[FLD_NAME_WHERE].IfNull();
                    ChoiceTable = row[FLD_NAME_VALUE_TABLE].IfNull();
                    ChoiceTable_DSType =
                        (VNDataStore.DataStoreType) row[FLD_NAME_VALUE_TABLE_DS_TYPE].IfNullL();
                    TabID = row[FLD_NAME_TAB_ID].IfNullL();
                    ControlType = row[FLD_NAME_CONTROL_TYPE].IfNullL();
                    ContainerType = row[FLD_NAME_CONTAINER_TYPE].IfNullL();
                    DataViewID = row[FLD_NAME_DATA_VIEW_ID].IfNullL();
                    // DataSize is read after DataType here, so the stored size survives even for
                    // SingleChoice, unlike in CopyFrom.
                    DataSize = row[FLD_NAME_DATA_SIZE].IfNullL();
                    ChoiceTable_ChoiceOrder = row[FLD_NAME_CHOICE_ORDER].IfNullBoolean();
                    Required = row[FLD_NAME_REQUIRED].IfNullBoolean();
                    Enabled = row[FLD_NAME_ENABLED].IfNullBoolean();
                    KeepHistory = row[FLD_NAME_KEEP_HISTORY].IfNullBoolean();
                    CanQueryBy = row[FLD_NAME_CAN_QUERY_BY].IfNullBoolean();
                    EditableInFieldEditor = row[FLD_NAME_EDITABLE].IfNullBoolean();
                    Visible = row[FLD_NAME_VISIBLE].IfNullBoolean();
                    RelatedField = row[FLD_NAME_RELATED_FIELD].IfNullL();
                    LabelCaption = row[FLD_NAME_LABEL_CAPTION].IfNull();
                    AliasSourceTable = row[FLD_NAME_ALIAS_SOURCE_TABLE].IfNull();
                    // The stored control name overwrites whatever the earlier ID assignment filled
                    // in; if it is empty, the ID as text is used instead.
                    BoundControlName = row[FLD_NAME_BOUND_CTRL].IfNull();
                    if (string.IsNullOrEmpty(BoundControlName))
                    {
                        BoundControlName = GetDefaultBoundControlName(ID);
                    }

                    ChoiceTable_IDField = row[FLD_NAME_VALUE_TABLE_ID_FIELD].IfNull();
                    // Empty choice-table column names fall back to nID and tName.
                    if (string.IsNullOrEmpty(ChoiceTable_IDField))
                    {
                        ChoiceTable_IDField = FLD_NAME_ID;
                    }
                    ChoiceTable_NameField = row[FLD_NAME_VALUE_TABLE_NAME_FIELD].IfNull();
                    if (string.IsNullOrEmpty(ChoiceTable_NameField))
                    {
                        ChoiceTable_NameField = FLD_NAME_NAME;
                    }

                    GID_DB = row[FLD_GID].IfNull();
                    // When the stored GID is empty, the caption stands in as GID, while GID_DB
                    // keeps the empty value.
                    if (GID_DB == "")
                    {
                        GID = Caption;
                    }
                    else
                    {
                        GID = GID_DB;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public string BoundControlName
        {
            get => _boundControlName;
            set => _boundControlName = value;
        }

        public int DataSize
        {
            get => _dataSize;
            set => _dataSize = value;
        }

        public DataType DataType
        {
            get => _dataType;
            set
            {
                _dataType = value;
                // SingleChoice forces the size to 3 on every assignment, so DataSize must be set
                // afterwards to override it.
                if (_dataType == DataType.SingleChoice)
                {
                    _dataSize = 3;
                }
            }
        }

        public int ID
        {
            get => _ID;
            set
            {
                _ID = value;
                // Fills the bound control name from the ID only while none is set; later ID
                // changes do not update it.
                if (string.IsNullOrEmpty(_boundControlName))
                {
                    _boundControlName = GetDefaultBoundControlName(_ID);
                }
            }
        }

        public string LabelCaption
        {
            get => _labelCaption;
            set => _labelCaption = value;
        }

        public string Caption
        {
            get => _caption;
            set
            {
                _caption = value;
                // The label caption follows Caption only while it is null or empty; once set, it
                // is kept.
                if (string.IsNullOrEmpty(_labelCaption)) _labelCaption = _caption;
            }
        }

        /// <summary>
        /// Replaces each character that IsAlphaNum reports through its out parameter with an
        /// underscore. A random four-digit marker that does not occur in the name is the
        /// intermediate replacement, and it is turned into underscores at the end. For example,
        /// with marker 4821, 'Due Date' becomes 'Due4821Date' and then 'Due_Date'. On any
        /// exception, such as a null name, the input is returned unchanged.
        /// </summary>
        public static string EscapeFieldName(string name)
        {
            try
            {
                var rand = new Random();

                var randNum = rand.Next(1000, 9999).ToString();
                while (name.IndexOf(randNum) >= 0) randNum = rand.Next(1000, 9999).ToString();

                var cleanName = name;
                char charFound = ' ';
                while (!cleanName.IsAlphaNum(out charFound))
                {
                    cleanName = cleanName.Replace(charFound.ToString(), randNum);
                }

                cleanName = cleanName.Replace(randNum, "_");

                return cleanName;
            }
            catch (Exception)
            {
                return name;
            }
        }
        
        /// <summary>
        /// The default bound control name is the field ID as text.
        /// </summary>
        public static string GetDefaultBoundControlName(int fieldID)
        {
            return fieldID.ToString();
        }

        /// <summary>
        /// Writes the definition as an encoded query string keyed by FLD_ID_ numbers, in the order
        /// of the calls below. With no IDs given every value is included; otherwise only the listed
        /// ones are. For example, ToString(FLD_ID_ID, FLD_ID_NAME) on ID 7 and Name 'Status' gives
        /// '1=7&amp;4=Status'. Booleans appear as True or False and enums as their integer values.
        /// </summary>
        public string ToString(params int[] fieldIDsToInclude)
        {
            // ParseQueryString on an empty string gives an empty collection whose ToString
            // URL-encodes keys and values and joins them with = and &.
            var fieldInfo = HttpUtility.ParseQueryString(string.Empty);

            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ID, ID);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TABLE_NAME, Table);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TABLE_DS_TYPE, (int)TableDSType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_NAME, Name);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_VIEW_ID, DataViewID);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_TYPE, (int)DataType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_DATA_SIZE, DataSize);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CAN_QUERY_BY, CanQueryBy);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CAPTION, Caption);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CHOICE_ORDER, ChoiceTable_ChoiceOrder);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_REQUIRED, Required);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE, ChoiceTable);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_DS_TYPE,
                (int)ChoiceTable_DSType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ENABLED, Enabled);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_KEEP_HISTORY, KeepHistory);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_EDITABLE, EditableInFieldEditor);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VISIBLE, Visible);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_RELATED_FIELD, RelatedField);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_LABEL_CAPTION, LabelCaption);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_ALIAS_SOURCE_TABLE, AliasSourceTable);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_BOUND_CTRL, BoundControlName);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_TAB_ID, TabID);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_WHERE, ChoiceTable_Where);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_REL_TYPE, (int)RelationshipType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CONTAINER_TYPE, ContainerType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_CONTROL_TYPE, ControlType);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_ID_FIELD,
                ChoiceTable_IDField);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_VALUE_TABLE_NAME_FIELD,
                ChoiceTable_NameField);
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, FLD_ID_GID, GID);

            return fieldInfo.ToString();
        }

        private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID,
            string fieldValue)
        {
            bool include = false;
            // A null or empty selection means every field is included.
            if (fieldIDsToInclude == null || fieldIDsToInclude.Length == 0)
            {
                include = true;
            }
            else if (fieldIDsToInclude.Contains(fieldID))
            {
                include = true;
            }

            if (include)
            {
                // Assigning by key replaces any earlier value for the same ID.
                fieldInfo[fieldID.ToString()] = fieldValue;
            }
        }

        private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID,
            int fieldValue)
        {
            // Integers are written with their plain ToString text.
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, fieldID, fieldValue.ToString());
        }

        private void AddFieldToQueryString(NameValueCollection fieldInfo, int[] fieldIDsToInclude, int fieldID,
            bool fieldValue)
        {
            // Booleans are written as True or False.
            AddFieldToQueryString(fieldInfo, fieldIDsToInclude, fieldID, fieldValue.ToString());
        }
    }
}
