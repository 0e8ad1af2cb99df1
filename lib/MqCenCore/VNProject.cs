/*
 * Models the session's projects as rows of tblProjects, each with its records, its field
 * definitions and its own data stores. VNProjectCollection loads every project in ID order when it
 * is built. Each VNProject then reads its tblProjectDataStores rows and opens those stores at
 * once, while its field definitions load only on first use. A save goes through
 * FieldValueCollection, which holds values by field ID, to ProjectRecords.Update. Update turns
 * each value into one UPDATE against the field's own table and store, or against the project's
 * main table when the ID has no definition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A Census project: a row of tblProjects. Its records are in its main table; its own data stores
    /// (tblProjectDataStores) stand before the session's.
    /// </summary>
    public partial class VNProject
    {
        /// <summary>
        /// Values match tblProjects.nTemplateID and are cast straight from the column; a number
        /// with no member still casts without error.
        /// </summary>
        public enum ProjTemplate
        {
            IssueMgr = 1,
            SchoolUser = 8,
            Assets = 15,
            MDM = 20
        }

        public enum ProjectFeature
        {
            MailIntegration = 1
        }

        /// <summary>
        /// Holds the stores named by this project's tblProjectDataStores rows, keyed by type; they
        /// win over the session's stores of the same type.
        /// </summary>
        private readonly Dictionary<VNDataStore.DataStoreType, VNDataStore> _dataStores = new Dictionary<VNDataStore.DataStoreType, VNDataStore>();
        private ProjectFields _fields;

        internal VNProject(MqCensusSessionCore session, DataRow row)
        {
            Session = session;
            ID = VNDataRow.GetL(row, "nID");
            Name = VNDataRow.Get(row, "tName");
            TemplateID = (ProjTemplate)VNDataRow.GetL(row, "nTemplateID");
            Table = VNDataRow.Get(row, "tTable");
            TableDSType = (VNDataStore.DataStoreType)VNDataRow.GetL(row, "nTableDSType");
            // Each project runs its own query for its data stores while it is constructed, so
            // loading the collection costs one query per project. If two rows give the same type,
            // the later row's store replaces the earlier one.
            DataSet stores = session.DataStore(VNDataStore.DataStoreType.Definition).ExecuteQuery("SELECT * FROM [tblProjectDataStores] WHERE [nProjectID] = " + ID);
            foreach (DataRow store in stores.Tables[0].Rows)
            {
                _dataStores[(VNDataStore.DataStoreType)VNDataRow.GetL(store, "nDSType")] = session.NewDataStore(VNDataRow.Get(store, "tDatabase"));
            }
            Records = new ProjectRecords(this);
        }

        public int ID { get; }
        public string Name { get; }
        public ProjTemplate TemplateID { get; }
        public MqCensusSessionCore Session { get; }
        /// <summary>The main table of the project's records, and the data store that holds it.</summary>
        public string Table { get; }
        public VNDataStore.DataStoreType TableDSType { get; }
        public MqCenX20.CMqProject MqProject
        {
            get => new MqCenX20.CMqProject(this);
        }

        public ProjectFields Fields
        {
            // When neither the project nor the session has a project-database store, ProjectFields
            // gets null and stays empty, so every field lookup returns null.
            get => _fields ?? (_fields = new ProjectFields(DataStore(VNDataStore.DataStoreType.ProjectDb)));
        }

        public ProjectRecords Records { get; }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            // Returns null when neither the project nor the session has a store of this type.
            return _dataStores.TryGetValue(type, out VNDataStore ds) ? ds : Session.DataStore(type);
        }
    }

    /// <summary>
    /// The session's projects, from tblProjects in the definition data store.
    /// </summary>
    public class VNProjectCollection : IEnumerable<VNProject>
    {
        private readonly List<VNProject> _projects = new List<VNProject>();

        internal VNProjectCollection(MqCensusSessionCore session)
        {
            // Rows are ordered by nID, so each Get below returns the match with the lowest ID.
            DataSet rows = session.DataStore(VNDataStore.DataStoreType.Definition).ExecuteQuery("SELECT * FROM [tblProjects] ORDER BY [nID]");
            foreach (DataRow row in rows.Tables[0].Rows)
            {
                _projects.Add(new VNProject(session, row));
            }
        }

        public VNProject Get(VNProject.ProjTemplate template)
        {
            return _projects.Find(p => p.TemplateID == template);
        }

        public VNProject Get(int projectID)
        {
            return _projects.Find(p => p.ID == projectID);
        }

        public VNProject Get(string projectName)
        {
            return _projects.Find(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase));
        }

        public bool Exists(int projectID)
        {
            return Get(projectID) != null;
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.SchoolUser);
        }

        public IEnumerator<VNProject> GetEnumerator()
        {
            return _projects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The field definitions of a project: tblDtsFields in its project data store.
    /// </summary>
    public class ProjectFields
    {
        private readonly List<Field> _fields = new List<Field>();

        internal ProjectFields(VNDataStore projectDb)
        {
            DataSet rows = projectDb?.ExecuteQuery("SELECT * FROM [tblDtsFields]", false);
            if (rows == null)
            {
                return;
            }
            foreach (DataRow row in rows.Tables[0].Rows)
            {
                var field = new Field();
                field.LoadFromDatarow(row);
                _fields.Add(field);
            }
        }

        public Field GetField(int fieldID)
        {
            return _fields.Find(f => f.ID == fieldID);
        }

        /// <summary>
        /// The name must match exactly, case included, along with the relationship type; the first
        /// such definition wins.
        /// </summary>
        public Field GetFirstField(string name, TableRelationshipType relationshipType)
        {
            return _fields.Find(f => f.Name == name && f.RelationshipType == relationshipType);
        }
    }

    /// <summary>
    /// Field values to save, each by a field of the project.
    /// </summary>
    public partial class FieldValueCollection
    {
        /// <summary>
        /// Values are kept in the order added, which is the order Update writes them.
        /// </summary>
        internal readonly List<KeyValuePair<DeclaredDtsField, object>> Values = new List<KeyValuePair<DeclaredDtsField, object>>();

        public FieldValueCollection(VNProject project)
        {
            Project = project;
        }

        public VNProject Project { get; }

        public void Add(DeclaredDtsField field, object value)
        {
            // A value for a field ID that is already present replaces the old one: adding ID 12
            // twice keeps only the second value, moved to the end.
            Values.RemoveAll(v => v.Key.ID == field.ID);
            Values.Add(new KeyValuePair<DeclaredDtsField, object>(field, value));
        }

        /// <summary>Adds a value by the field's ID, as text.</summary>
        public void Add(string fieldReference, string value)
        {
            // IfNullL reads the text as a field ID; when no definition has that ID, the declared
            // name is "".
            Field field = Project.Fields.GetField(fieldReference.IfNullL());
            Add(new DeclaredDtsField(fieldReference.IfNullL(), field?.Name ?? ""), value);
        }

        public override string ToString()
        {
            var pairs = new List<string>();
            foreach (KeyValuePair<DeclaredDtsField, object> v in Values)
            {
                pairs.Add(v.Key.Name + "=" + v.Value);
            }
            return string.Join("&", pairs);
        }
    }

    /// <summary>
    /// The project's records.
    /// </summary>
    public partial class ProjectRecords
    {
        private readonly VNProject _project;

        internal ProjectRecords(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Saves the values into the records with these IDs: each value into its field's table (tblDtsFields),
        /// or the column of the declared name in the project's main table.
        /// </summary>
        public bool Update(int[] ids, FieldValueCollection values)
        {
            // A null or empty ID list writes nothing and still reports success.
            if (ids == null || ids.Length == 0)
            {
                return true;
            }
            // One UPDATE is built and run per value, so the values are not saved together; a
            // failure part-way leaves the earlier ones written.
            foreach (KeyValuePair<DeclaredDtsField, object> value in values.Values)
            {
                Field field = _project.Fields.GetField(value.Key.ID);
                var sql = new SQLStatementBuilder();
                // A field with a definition goes to its own table, column and store; one without
                // goes to the declared column of the main table.
                sql.Start_Update(field?.Table ?? _project.Table);
                // Integers are set as numbers, DateTime values as text in yyyy-MM-dd HH:mm:ss
                // form, and anything else as its IfNull text.
                if (value.Value is int number)
                {
                    sql.AddUpdateSet(field?.Name ?? value.Key.Name, number);
                }
                else if (value.Value is DateTime date)
                {
                    sql.AddUpdateSet(field?.Name ?? value.Key.Name, date.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else
                {
                    sql.AddUpdateSet(field?.Name ?? value.Key.Name, value.Value.IfNull());
                }
                // Every record is matched by its ID column in one IN list: IDs 4 and 9 give IN
                // (4,9).
                sql.AndToAllWhere("[" + DBTable.DEFAULT_FLD_ID + "] IN (" + string.Join(",", ids) + ")");
                // The store type is resolved through the project first, then through the session.
                _project.DataStore(field?.TableDSType ?? _project.TableDSType).ExecuteNonQuery(sql);
            }
            return true;
        }
    }
}

namespace MqCenX20
{
    /// <summary>
    /// The project as the Census application's components take it.
    /// </summary>
    public class CMqProject
    {
        public CMqProject(MqCenCore.VNProject project)
        {
            Project = project;
        }

        public MqCenCore.VNProject Project { get; }
    }
}
