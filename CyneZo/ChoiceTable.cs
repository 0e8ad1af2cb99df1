/*
 * Describes one choice list and reads and writes its values: the source table and datastore type
 * holding them, the columns used for id and name, and the list's display settings. A ChoiceTable
 * is filled either from a tblDtsFieldValueTables definition row (through the Field constructor and
 * LoadFromDataRow) or directly through Load. Load must run before any field overrides, because it
 * resets the id, name and where columns to their defaults. The choices datastore and the lookup
 * collection are resolved lazily from the datastore collection by DSType, so _dsColl and DSType
 * must be set before either is first read. AddChoiceToDB and UpdateChoice write choice rows, while
 * RegisterInDB and SetListType write the list's own definition row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MqDBTools404;
using MqUtilsNET;

namespace CyneZo
{
    public class ChoiceTable
    {
        /// <summary>
        /// Lookup collection used by GetID; either passed to the object constructor or built on
        /// first use by LookupValueCol.
        /// </summary>
        MqDBTools404.CMqLookupValCol m_oMqLookupValueCol;
        /// <summary>
        /// Cached choices datastore; either set directly or resolved on the first read of
        /// ChoicesDataStore.
        /// </summary>
        private VNDataStore _choicesDS;
        public const Int32 ID_NotFound = -5555;
        /// <summary>
        /// Sentinel ID that tells AddChoiceToDB to allocate the next free ID (the current maximum
        /// nID plus one) instead of using the given value.
        /// </summary>
        public const Int32 Take_Next_ID = -5554;
        /// <summary>
        /// RegisterInDB stores these integer values in the nType column and LoadFromDataRow casts
        /// them back, so existing numbers must not change; Unknown (0) is skipped when an existing
        /// definition is updated.
        /// </summary>
        public enum Type
        {
            Unknown = 0,
            Short_Static_1Col = 1,
            Short_Dynamic_1Col = 2,
            Long_Dynamic_1Col = 3,
            Long_Dynamic_MCol = 4,
            Short_Static_MCol = 5,
            Short_Dynamic_MCol = 6,
        }

        /// <summary>
        /// Definition table holding one row per choice list, keyed by source table name and
        /// datastore type. The constants below are its column names, and FLD_ID and FLD_NAME also
        /// serve as the default id and name columns of the choice tables themselves.
        /// </summary>
        public const string TBL_DTS_FIELD_VALUE_TABLES = "tblDtsFieldValueTables";
        public const string FLD_SRC_TBL_NAME = "tSourceTableName";
        public const string FLD_DS_TYPE = "nDSType";
        public const string FLD_ID = "nID";
        private const string FLD_NAME = "tName";
        private const string FLD_CAPTION = "tCaption";
        private const string FLD_CUSTOM_ORDER = "fChoiceOrder";
        private const string FLD_EDITABLE = "fEditable";
        private const string FLD_FILTER_CONTEXT = "fFilterContext";
        private const string FLD_FILTER_PROJECT = "nFilterProject";
        public const string FLD_TYPE = "nType";
        public const string FLD_LAYOUT_ID = "nLayout";

        /// <summary>
        /// Datastore type searched for the definition row when the field's own choices datastore
        /// has none.
        /// </summary>
        private const Int32 DS_TYPE_USER_FIELD_SYSTEM = 16;
        /// <summary>
        /// Datastore type that SetListType registers the definition into.
        /// </summary>
        private const Int32 DS_TYPE_DEFINITION = 64;

        private bool _filterContext = false;
        private Int32 _filterProject = 0;
        private Type _type = Type.Unknown;
        private Int32 _layout = 0;
        /// <summary>
        /// Datastore collection used to resolve ChoicesDataStore and LookupValueCol lazily. The
        /// parameterless and lookup-collection constructors leave it null, so those lookups then
        /// log a warning and return null unless their values are set another way.
        /// </summary>
        private VNDataStoreCollection _dsColl;


        /// <summary>
        /// List of choice values and corresponding indexes(id)
        /// </summary>
        List<ChoiceValue> _choiceValues = new List<ChoiceValue>();


        //Additional property - ChoicesDataStore
        //useful if there's a single choices datastore
        //e.g to cache the choicetable across all reporting
        /// <summary>
        /// The datastore holding the table containing the choice values.
        /// may be left as null if that can be determined from the passed in datastore collection 
        /// </summary>
        public VNDataStore ChoicesDataStore {
             get
            {
                // Resolved only when unset; a null result from the collection is stored as null,
                // so the next read tries again.
                if(_choicesDS == null) {
                    if (_dsColl != null) {
                        // Uses the current DSType, so a read before DSType is set asks the
                        // collection for type 0.
                        _choicesDS = _dsColl.Get((Int32)this.DSType);
                    } else {
                        MqEventLog.LogWarning("ChoiceTable.ChoicesDataStore - _dsColl is null");
                    }
                }
                return _choicesDS;
            }
            set {
                _choicesDS = value;
            }
        }

        /// <summary>
        /// Leaves every property at its default; with no datastore collection, ChoicesDataStore
        /// must be set directly before it is used.
        /// </summary>
        public ChoiceTable()
        {
        }

        /// <summary>
        /// Reuses an existing lookup collection, so GetID needs no datastore collection. An object
        /// of any other type fails the cast with InvalidCastException, which is not caught here.
        /// </summary>
        public ChoiceTable(object oMqLookupValueCol)
        {
            m_oMqLookupValueCol = (MqDBTools404.CMqLookupValCol)oMqLookupValueCol;
        }

        public ChoiceTable(String tableName, VNDataStore.DataStoreType dsType, VNDataStoreCollection dsColl)
        {
            // Exceptions are logged rather than thrown, so a failed construction leaves an object
            // with default properties.
            try {
                _dsColl = dsColl;
                // No definition settings are read from the database here: filter context is off,
                // filter project is -1, there is no custom order, the type is Unknown and the
                // layout is 0.
                Load(tableName, dsType, false, -1, false, ChoiceTable.Type.Unknown, 0);
            } catch(Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        //load a choice table and choice datastore from the table references
        //in the field object (allows strings for id/name fields etc to override defaults)
        public ChoiceTable(Field fld, VNDataStoreCollection dsColl)
        {
            try {
                // Only a field that names a choice table and has a positive datastore type is
                // loaded; otherwise every property keeps its default and SourceTableName stays
                // null.
                if (!String.IsNullOrEmpty(fld.ChoiceTable) && (Int32) fld.ChoiceTable_DSType > 0) {
                    _dsColl = dsColl; //set for use with various methods
                    // Set explicitly because DSType is not loaded yet, so the lazy getter would
                    // resolve the datastore for type 0 instead of the one queried below.
                    ChoicesDataStore = dsColl.Get((Int32) fld.ChoiceTable_DSType);
                    var sql = new SQLStatementBuilder();
                    sql.SelectAll(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                    sql.AddEqualCondition(ChoiceTable.FLD_SRC_TBL_NAME, fld.ChoiceTable);
                    sql.AddEqualCondition(ChoiceTable.FLD_DS_TYPE, (Int32)fld.ChoiceTable_DSType);

                    //execute once - in the first datastore
                    var ds = ChoicesDataStore.ExecuteQuery(sql);
                    // Only the first matching definition row is used.
                    if(ds.Tables[0].Rows.Count > 0) {
                        LoadFromDataRow(ds.Tables[0].Rows[0]);
                    } else {
                        // Falls back to the datastore of type 16 when the field's own datastore
                        // holds no definition row.
                        ds = dsColl.Get(DS_TYPE_USER_FIELD_SYSTEM).ExecuteQuery(sql);
                        if (ds.Tables[0].Rows.Count > 0) {
                            LoadFromDataRow(ds.Tables[0].Rows[0]);
                        } else {

                            MqEventLog.LogWarning("ChoiceTable not loaded with SQL " + sql + " in " + ChoicesDataStore.DatabaseName + " or " + dsColl.Get(DS_TYPE_USER_FIELD_SYSTEM).DatabaseName );
                        }
                    }

                    //field definition overrides - assumes only 1 row returned?
                    if (SourceTableName != "") {
                        // Applied after LoadFromDataRow because Load resets IDField, NameField and
                        // Where to their defaults; each override applies only when the field's
                        // string is non-empty.
                        if(fld.ChoiceTable_IDField != "") {
                            IDField = fld.ChoiceTable_IDField;
                        }
                        if(fld.ChoiceTable_NameField != "") {
                            NameField = fld.ChoiceTable_NameField;
                        }
                        if(fld.ChoiceTable_Where != "") {
                            Where = fld.ChoiceTable_Where;
                        }
                    }
                }
            } catch(Exception ex) {
                // Any failure, such as a datastore missing from the collection or a query error,
                // is logged and leaves the object partly loaded.
                MqEventLog.LogError(ex);
            }
        }

        public string Name { get; set; }
        public string Caption { get; set; }
        public Int32 ID { get; set; }
        public bool CustomOrder { get; set; }
        public bool Editable { get; set; }
        public string SourceTableName { get; set; }
        public VNDataStore.DataStoreType DSType { get; set; }
        public string IDField { get; set; }
        public string NameField { get; set; }
        public string Where { get; set; }
        public bool FilterContext {
            get { return _filterContext; }
            set { _filterContext = value; }
        }
        public Int32 FilterProject {
            get { return _filterProject; }
            set { _filterProject = value; }
        }
        public Type ListType {
            get { return _type; }
            set { _type = value; }
        }
        public Int32 Layout {
            get { return _layout; }
            set { _layout = value; }
        }
        internal void LoadFromDataRow(System.Data.DataRow row)
        {
            try {
                // Maps one definition row onto Load's parameters. The nType integer is cast
                // straight to Type, so a number with no named member becomes an unnamed enum
                // value.
                Load(MqCenUtils.IfNull(row[FLD_SRC_TBL_NAME]), (VNDataStore.DataStoreType)MqCenUtils.IfNullL(row[FLD_DS_TYPE]),
                    VNDataRow.GetB(row, FLD_FILTER_CONTEXT), VNDataRow.GetL(row, FLD_FILTER_PROJECT), VNDataRow.GetB(row, FLD_CUSTOM_ORDER), (Type) VNDataRow.GetL(row, FLD_TYPE), VNDataRow.GetL(row,FLD_LAYOUT_ID));
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Sets every definition property from its arguments and resets IDField to nID, NameField
        /// to tName and Where to empty, discarding earlier overrides; callers that need custom
        /// columns must set them after this call.
        /// </summary>
        internal void Load(String sourceTableName, VNDataStore.DataStoreType dsType, bool filterContext, Int32 filterProject,bool customOrder, ChoiceTable.Type type, Int32 layout)
        {
            try {
                SourceTableName = sourceTableName;
                DSType = dsType;

                IDField = FLD_ID;
                NameField = FLD_NAME;
                Where = "";

                FilterContext = filterContext;
                FilterProject = filterProject;
                CustomOrder = customOrder;
                ListType = type;
                Layout = layout;
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Looks in the in-memory list first; on a miss it reads the row of SourceTableName whose
        /// IDField equals choiceID, without applying Where.
        /// </summary>
        public ChoiceValue Get(int choiceID)
        {
            ChoiceValue retValue = null;

            // A value fetched from the database here is not added to _choiceValues, so the next
            // call for the same ID reads it again.
            if (!_choiceValues.Exists(choiceVal => choiceVal.ID == choiceID)) {
                //check database
                var newValue = new ChoiceValue();
                var sql = new SQLStatementBuilder();

                sql.SelectAll(SourceTableName);
                sql.AddEqualCondition(IDField, choiceID);
                VNDataRow row = ChoicesDataStore.GetRow(sql.GetSQL());
                // ChoiceValue.Load reads the fixed nID and tName columns; the next two lines
                // overwrite ID and Name from the configured IDField and NameField, which differ
                // when a field overrides them.
                newValue.Load(row);
                newValue.ID = row.GetL(IDField);
                newValue.Name = row.Get(NameField);
                retValue = newValue;
            } else {
                retValue = _choiceValues.First(choiceVal => (choiceVal.ID == choiceID));
            }

            return retValue;
        }

        public bool ValueExists(Int32 choiceID)
        {
            // Checks the source table directly, not the in-memory list.
            var table = new DBTable(ChoicesDataStore, SourceTableName);
            return table.RecordExists(choiceID, IDField);
        }
        public bool ValueExists(string choiceName)
        {
            var table = new DBTable(ChoicesDataStore, SourceTableName);
            // Compares against DBTable.ID_NotFound, not this class's own ID_NotFound.
            return table.GetRecordID(NameField, choiceName, IDField) != DBTable.ID_NotFound;
        }

        public Int32 GetID(String sChoiceName)
        {
            // Copied into locals because GetFirstIDFromName takes its arguments by ref; the search
            // starts at index 0.
            string choiceName = sChoiceName;
            Int32 index = 0;
            // LookupValueCol is null when neither a lookup collection nor a datastore collection
            // was supplied, and this call then throws.
            return LookupValueCol.GetFirstIDFromName(ref choiceName, ref index);
        }


        /// <summary>
        /// Builds and loads the lookup collection once, from the datastore for DSType,
        /// SourceTableName and IDField; later changes to those properties do not rebuild it.
        /// </summary>
        private CMqLookupValCol LookupValueCol {
            get {
                if (m_oMqLookupValueCol == null) {
                    if (_dsColl != null) {
                        m_oMqLookupValueCol = new CMqLookupValCol();
                        // Locals are needed because Initialize takes each argument by ref.
                        CMqDataStore ds = _dsColl.Get((Int32)this.DSType).MQDataStore;
                        string tbl = this.SourceTableName;
                        string id = this.IDField;
                        m_oMqLookupValueCol.Initialize(ref ds, ref tbl, ref id);
                        m_oMqLookupValueCol.Load();
                    } else {
                        MqEventLog.LogWarning("ChoiceTable.LookupValCol - _dsColl is null");
                    }
                }
                return m_oMqLookupValueCol;
            }
            set {
                m_oMqLookupValueCol = value;
            }
        }

        public void AddChoicesToDB(String[] newChoiceNames)
        {
            // Each name is inserted with its own database checks, so a name repeated in the array
            // is inserted once and then skipped as existing; the per-item results are discarded.
            foreach (String newChoice in newChoiceNames) {
                ChoiceValue newChoiceAsValue = new ChoiceValue();

                newChoiceAsValue.ID = Take_Next_ID;
                newChoiceAsValue.Name = newChoice;

                AddChoiceToDB(newChoiceAsValue);
            }
        }

        public void AddChoiceToDB(String newChoiceName)
        {
            ChoiceValue newChoiceAsValue = new ChoiceValue();

            newChoiceAsValue.ID = Take_Next_ID;
            newChoiceAsValue.Name = newChoiceName;

            AddChoiceToDB(newChoiceAsValue);
        }

        /// <summary>
        /// Passes no builder, so a fresh SQLStatementBuilder is created for the insert.
        /// </summary>
        public bool AddChoiceToDB(ChoiceValue newChoice)
        {
            return AddChoiceToDB(newChoice, null);
        }
        /// <summary>
        /// Appends INSERT statement for the choice value into the additionalInsertFields SQL builder instance 
        /// </summary>
        /// <param name="newChoice"></param>
        /// <param name="additionalInsertFields"></param>
        /// <returns></returns>
        public bool AddChoiceToDB(ChoiceValue newChoice, SQLStatementBuilder additionalInsertFields)
        
        {
            // Returns false only when an exception is caught; a choice skipped as a duplicate
            // still returns true.
            bool blnRetVal = false;
            try {
                // A null ChoicesDataStore throws here, inside the try, so the call returns false
                // without writing anything.
                MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding a new choice record ID:" + newChoice.ID + ", Name:" + newChoice.Name + ", to table: " + this.SourceTableName + " in db:" + ChoicesDataStore.DatabaseName, MqEventLog.EventLogLevel.Verbose);
                DBTable sourceTable = new DBTable(ChoicesDataStore, SourceTableName);
                bool recordExistsWithThisName = false;
                
                // Only a Take_Next_ID choice is checked by name; a choice with an explicit ID is
                // only checked below for an existing ID. These checks use the fixed nID and tName
                // columns, not IDField and NameField.
                if (newChoice.ID == ChoiceTable.Take_Next_ID) {
                    if (sourceTable.RecordExists(ChoiceTable.FLD_NAME, newChoice.Name)) {
                        recordExistsWithThisName = true;
                    } else {
                        recordExistsWithThisName = false;
                        // Allocates the next ID and writes it back into newChoice: when the
                        // highest nID is 12, the new choice gets 13.
                        newChoice.ID = (sourceTable.GetMax(ChoiceTable.FLD_ID, "") + 1);
                    }
                }

                // When the name already exists, newChoice.ID still holds Take_Next_ID at this
                // point, and nothing is inserted.
                if (!sourceTable.RecordExists(newChoice.ID, ChoiceTable.FLD_ID) && recordExistsWithThisName == false) {
                    //Need to insert the new value using SQL so we can add in SQL datetime field if the datastore is SQL
                    SQLStatementBuilder sqlInsert;
                    if(additionalInsertFields == null) {
                        sqlInsert = new SQLStatementBuilder();
                    } else {
                        sqlInsert = additionalInsertFields;
                    }
                    sqlInsert.Start_Insert(SourceTableName);

                    sqlInsert.AddInsertField(ChoiceTable.FLD_ID,newChoice.ID);
                    sqlInsert.AddInsertField(ChoiceTable.FLD_NAME,newChoice.Name);
                    // The sort column is optional; when it exists, a zero SortID becomes the
                    // highest nChoiceID plus one and is written back into newChoice.
                    if(sourceTable.FieldExists(ChoiceValue.FLD_SORT_ID)) {
                        if(newChoice.SortID == 0){
                            newChoice.SortID = (sourceTable.GetMax(ChoiceValue.FLD_SORT_ID,"") + 1);
                        }
                        sqlInsert.AddInsertField(ChoiceValue.FLD_SORT_ID,newChoice.SortID);
                    }
                    // A zero DependentValue is never written.
                    if(newChoice.DependentValue != 0 && sourceTable.FieldExists(ChoiceValue.FLD_DEPENDENT_ID)) {
                        sqlInsert.AddInsertField(ChoiceValue.FLD_DEPENDENT_ID,newChoice.DependentValue);
                    }
                    
                    sqlInsert.FinishInsert();
                    ChoicesDataStore.ExecuteScalar(sqlInsert);
                } else {
                    MqEventLog.LogInformation("ChoiceTable.AddToDB, The choice record ID:" + newChoice.ID + " already exists in table: " + this.SourceTableName + ", db:" + ChoicesDataStore.DatabaseName, MqEventLog.EventLogLevel.Verbose);
                }
                blnRetVal = true;
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
                
            }
            return blnRetVal;
        }

        public bool UpdateChoice(Int32 choiceIDToUpdate, ChoiceValue newChoice)
        {
            //update the value in the database
            ChoiceValue updateValue = Get(choiceIDToUpdate);
            if (updateValue != null)
            {
                updateValue.Update(newChoice, this);
            }


            return true;
        }

        /// <summary>
        /// Writes this list's definition into tblDtsFieldValueTables in defDatastore, keyed by
        /// DSType and SourceTableName. It inserts a full row when none exists; otherwise it updates
        /// only the settings that hold set values.
        /// </summary>
        public void RegisterInDB(VNDataStore defDatastore)
        {
            try {
                DBTable defTable = new DBTable(defDatastore, ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                //do the details exist in the definition
                if (!VNSystemRelationshipObject.ExistsInDB(TBL_DTS_FIELD_VALUE_TABLES, FLD_DS_TYPE, (Int32) DSType, FLD_SRC_TBL_NAME, SourceTableName, defDatastore)) {
                    SQLStatementBuilder sql = new SQLStatementBuilder();
                    sql.Start_Insert(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                    sql.AddInsertField(ChoiceTable.FLD_SRC_TBL_NAME, SourceTableName);
                    sql.AddInsertField(ChoiceTable.FLD_DS_TYPE, (Int32)DSType);
                    sql.AddInsertField(ChoiceTable.FLD_ID, ID);
                    sql.AddInsertField(ChoiceTable.FLD_NAME, Name);
                    sql.AddInsertField(ChoiceTable.FLD_CAPTION, Caption);
                    sql.AddInsertField(ChoiceTable.FLD_CUSTOM_ORDER, CustomOrder);
                    sql.AddInsertField(ChoiceTable.FLD_EDITABLE, Editable);
                    sql.AddInsertField(ChoiceTable.FLD_FILTER_CONTEXT, FilterContext);
                    sql.AddInsertField(ChoiceTable.FLD_FILTER_PROJECT, FilterProject);
                    // nType and nLayout are written only when the definition table has those
                    // columns.
                    if(defTable.FieldExists(ChoiceTable.FLD_TYPE)) {
                        sql.AddInsertField(ChoiceTable.FLD_TYPE, (Int32) ListType);
                    }
                    if (defTable.FieldExists(ChoiceTable.FLD_LAYOUT_ID)) {
                        sql.AddInsertField(ChoiceTable.FLD_LAYOUT_ID, Layout);
                    }
                    
                    sql.FinishInsert();
                    MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding definition of choice table. SQL:" + sql + " in " + defDatastore.DatabaseName, MqEventLog.EventLogLevel.Normal);
                    defDatastore.ExecuteNonQuery(sql);

                } else {
                    SQLStatementBuilder sql = new SQLStatementBuilder();

                    sql.Start_Update(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES);
                    bool fieldsToUpdate = false;
                    // Empty strings and zero or negative numbers are not written, so they never
                    // clear a stored value; CustomOrder, Editable and FilterContext are not
                    // updated by this branch.
                    if (!String.IsNullOrEmpty(Name)) {
                        sql.AddUpdateSet(ChoiceTable.FLD_NAME, Name);
                        fieldsToUpdate = true;
                    }
                    if (!String.IsNullOrEmpty(Caption)) {
                        sql.AddUpdateSet(ChoiceTable.FLD_CAPTION, Caption);
                        fieldsToUpdate = true;
                    }
                    if (FilterProject > 0) {
                        sql.AddUpdateSet(ChoiceTable.FLD_FILTER_PROJECT, FilterProject);
                        fieldsToUpdate = true;
                    }
                    if ((Int32) ListType > 0 && defTable.FieldExists(ChoiceTable.FLD_TYPE)) {
                        sql.AddUpdateSet(ChoiceTable.FLD_TYPE, (Int32) ListType);
                        fieldsToUpdate = true;
                    }
                    if (Layout > 0 && defTable.FieldExists(ChoiceTable.FLD_LAYOUT_ID)) {
                        sql.AddUpdateSet(ChoiceTable.FLD_LAYOUT_ID, Layout);
                        fieldsToUpdate = true;
                    }

                    // Nothing is executed when no setting qualified.
                    if (fieldsToUpdate) {
                        sql.AddEqualCondition(ChoiceTable.FLD_SRC_TBL_NAME, SourceTableName);
                        sql.AddEqualCondition(ChoiceTable.FLD_DS_TYPE, (Int32)DSType);
                        MqEventLog.LogInformation("ChoiceTable.AddToDB, Updating definition of choice table. SQL:" + sql + " in " + defDatastore.DatabaseName, MqEventLog.EventLogLevel.Normal);
                        defDatastore.ExecuteNonQuery(sql);
                    }
                }
            }
            catch (Exception ex) {
                // Errors are logged, not thrown, so callers cannot tell whether the definition was
                // written.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Creates a table in the specified datastore if it doesn't exist already. Creates a basic structure if the table has to be created.
        /// </summary>
        /// <param name="dsToCreateIn"></param>
        public void CreateInDB(VNDataStore dsToCreateIn)
        {
            try {
                // A null datastore skips creation but is still assigned to ChoicesDataStore below,
                // replacing any datastore set earlier.
                if(dsToCreateIn != null) {
                    if(!dsToCreateIn.GetTable(this.SourceTableName).Exists()) {
                        // The created columns nID, nChoiceID and tName match ChoiceValue's id,
                        // sort and name columns, so AddChoiceToDB finds the sort column; an
                        // existing table is left unchanged whatever its columns are.
                        String sql = "CREATE TABLE [" + this.SourceTableName + "]( [nID][int] NOT NULL,  [nChoiceID] [int] NULL, [tName] [varchar] (255) NULL, " +
                                     "CONSTRAINT[PK_" + this.SourceTableName + "] PRIMARY KEY CLUSTERED ([nID] ASC) )";
                        dsToCreateIn.ExecuteNonQuery(sql);
                        MqEventLog.LogInformation("ChoiceTable.CreateInDB, Created a new choice table:" + this.SourceTableName + " in " + dsToCreateIn.DatabaseFullName, MqEventLog.EventLogLevel.Detailed);
                    } else {
                        MqEventLog.LogInformation("ChoiceTable.CreateInDB, The choice table:" + this.SourceTableName + " already exists", MqEventLog.EventLogLevel.Detailed);
                    }
                }
                // From here on, reads and inserts use this datastore.
                ChoicesDataStore = dsToCreateIn;
            }catch(Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        public List<ChoiceValue> GetChoices(Int32 maxResults)
        {
            // Returns the in-memory list itself, not a copy, so items a caller adds become visible
            // to Get.
            return _choiceValues;
        }
        /// <summary>
        /// Add the choice list type to the ChoiceTables definition in the definition datastore
        /// </summary>
        /// <param name="listType"></param>
        public void SetListType(Type listType)
        {
            // Passes no layout, so Layout and FilterProject keep their current values.
            SetListType(listType, 0, 0);
        }
        public void SetListType(Type listType, Int32 layoutID, Int32 layoutProjID)
        {
            if (_dsColl != null) {
                this.ListType = listType; //set in datatable
                // A layout is applied only when positive, and the project goes with it:
                // SetListType(t, 5, 2) sets Layout to 5 and FilterProject to 2, while a layout of
                // 0 ignores the project argument.
                if (layoutID > 0) {
                    this.Layout = layoutID;
                    this.FilterProject = layoutProjID;
                }
                // Registers into the datastore of type 64; for an existing definition row, only
                // the settings that pass RegisterInDB's update checks are changed.
                this.RegisterInDB(_dsColl.Get(DS_TYPE_DEFINITION));
                
            } else {
                MqEventLog.LogWarning("ChoiceTable.SetListType _dsColl isn't set");
            }
        }
    }
}
