// Stand-in for Microsoft ActiveX Data Objects (ADODB): the Connection and Recordset members that Census calls,
// over MariaDB (MySqlConnector) in sql_mode MSSQL. It rewrites the T-SQL that the code sends and MariaDB lacks,
// and hands values back as SQL Server would.
using System;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace ADODB
{
    public enum CursorTypeEnum
    {
        adOpenForwardOnly = 0,
        adOpenKeyset = 1,
        adOpenDynamic = 2,
        adOpenStatic = 3
    }

    public enum LockTypeEnum
    {
        adLockReadOnly = 1,
        adLockPessimistic = 2,
        adLockOptimistic = 3,
        adLockBatchOptimistic = 4
    }

    public enum CommandTypeEnum
    {
        adCmdText = 1,
        adCmdTable = 2,
        adCmdStoredProc = 4,
        adCmdUnknown = 8
    }

    public class Connection
    {
        private MySqlConnection _connection;

        public string ConnectionString { get; set; }

        public void Open(string ConnectionString = "")
        {
            if (!string.IsNullOrEmpty(ConnectionString))
            {
                this.ConnectionString = ConnectionString;
            }
            _connection = new MySqlConnection(this.ConnectionString);
            _connection.Open();
            using (var cmd = new MySqlCommand("SET sql_mode='MSSQL'", _connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            _connection?.Dispose();
            _connection = null;
        }

        /// <summary>
        /// Options is ignored here, unlike ADO, which uses it to tell how CommandText is read.
        /// </summary>
        public Recordset Execute(string CommandText, out object RecordsAffected, int Options = -1)
        {
            using (var cmd = new MySqlCommand(ToMariaDB(CommandText), _connection))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                var table = new DataTable();
                do
                {
                    if (reader.FieldCount > 0 && table.Columns.Count == 0)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = reader.GetName(i);
                            while (table.Columns.Contains(name))
                            {
                                name += "1";
                            }
                            table.Columns.Add(name, SqlServerType(reader.GetFieldType(i)));
                        }
                        while (reader.Read())
                        {
                            var values = new object[reader.FieldCount];
                            for (int i = 0; i < values.Length; i++)
                            {
                                values[i] = reader.IsDBNull(i) ? DBNull.Value : Convert.ChangeType(reader.GetValue(i), table.Columns[i].DataType);
                            }
                            table.Rows.Add(values);
                        }
                    }
                } while (reader.NextResult());
                RecordsAffected = reader.RecordsAffected;
                return new Recordset(table, this, null);
            }
        }

        // SQL Server gives an int for COUNT(*) and integer literals, and a bool for a bit.
        private static Type SqlServerType(Type type)
        {
            if (type == typeof(long))
            {
                return typeof(int);
            }
            if (type == typeof(ulong))
            {
                return typeof(bool);
            }
            return type;
        }

        private static readonly string[] SqlTypes = { "int", "varchar", "nvarchar", "char", "nchar", "datetime", "bit", "money", "decimal", "float", "text", "ntext", "smallint", "tinyint", "bigint" };

        /// <summary>
        /// Rewrites the T-SQL that MariaDB in MSSQL mode does not take; INFORMATION_SCHEMA holds the connection's database only, as SQL Server's does.
        /// </summary>
        public static string ToMariaDB(string sql)
        {
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.(TABLES|COLUMNS)\s+WHERE\s", "$0[table_schema] = DATABASE() AND ", RegexOptions.IgnoreCase);
            if (Regex.IsMatch(sql, @"^\s*(CREATE|ALTER)\s+TABLE", RegexOptions.IgnoreCase))
            {
                sql = Regex.Replace(sql, @"(\]\s*)\[(" + string.Join("|", SqlTypes) + @")\]", "$1$2", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\bCLUSTERED\b", "", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\bNVARCHAR\s*\(\s*MAX\s*\)", "LONGTEXT", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\bNVARCHAR\b(?!\s*\()", "NVARCHAR(1)", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\bMONEY\b", "DECIMAL(19,4)", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\bBIT\b", "TINYINT(1)", RegexOptions.IgnoreCase);
            }
            return sql;
        }
    }

    public class Field
    {
        internal Field(DataColumn column, object value)
        {
            Name = column.ColumnName;
            Type = column.DataType;
            Value = value;
        }

        public string Name { get; }
        public Type Type { get; }
        public object Value { get; }
    }

    public class Fields
    {
        private readonly Recordset _rs;

        internal Fields(Recordset rs)
        {
            _rs = rs;
        }

        public int Count
        {
            get => _rs.Table.Columns.Count;
        }

        /// <summary>
        /// A field is found only by position here, not by name, and at EOF its Value is null,
        /// unlike ADO, which raises an error when the current record is past the end.
        /// </summary>
        public Field this[int index]
        {
            get => new Field(_rs.Table.Columns[index], _rs.EOF ? null : _rs.Current[index]);
        }
    }

    public class Recordset
    {
        private Connection _connection;
        private string _tableName;
        private DataView _view;
        private int _position;

        public Recordset()
        {
        }

        internal Recordset(DataTable table, Connection connection, string tableName)
        {
            Table = table;
            _connection = connection;
            _tableName = tableName;
            _view = new DataView(table);
        }

        internal DataTable Table { get; private set; }
        internal object[] Current
        {
            get => _view[_position].Row.ItemArray;
        }

        /// <summary>
        /// CursorType, LockType and Options are ignored and every open reads all rows into memory,
        /// unlike ADO, which opens the cursor and lock asked for.
        /// </summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType = CursorTypeEnum.adOpenForwardOnly,
            LockTypeEnum LockType = LockTypeEnum.adLockReadOnly, int Options = -1)
        {
            var connection = (Connection)ActiveConnection;
            Recordset loaded = connection.Execute((string)Source, out object affected);
            Match from = Regex.Match((string)Source, @"\bFROM\s+\[?(\w+)\]?", RegexOptions.IgnoreCase);
            Table = loaded.Table;
            _connection = connection;
            _tableName = from.Groups[1].Value;
            _view = new DataView(Table);
            _position = 0;
        }

        public object Filter
        {
            get => _view.RowFilter;
            // The value is used as a DataView RowFilter expression here, while ADO also takes
            // bookmark arrays and FilterGroupEnum constants.
            set
            {
                _view.RowFilter = Convert.ToString(value);
                _position = 0;
            }
        }

        public bool EOF
        {
            get => _position >= _view.Count;
        }

        public Fields Fields
        {
            get => new Fields(this);
        }

        /// <summary>
        /// Past the end this only keeps EOF true, whereas ADO raises an error for MoveNext when EOF
        /// is already true.
        /// </summary>
        public void MoveNext()
        {
            _position++;
        }

        /// <summary>Adds a record with the given field values and saves it at once.</summary>
        public void AddNew(object FieldList, object Values)
        {
            var fields = (object[])FieldList;
            var values = (object[])Values;
            string sql = "INSERT INTO [" + _tableName + "] ([" + string.Join("], [", fields) + "]) VALUES (";
            for (int i = 0; i < values.Length; i++)
            {
                // Each value is sent quoted as a string, so a null goes in as an empty string,
                // where ADO would store a null.
                sql += (i > 0 ? ", " : "") + "'" + Convert.ToString(values[i]).Replace("'", "''") + "'";
            }
            _connection.Execute(sql + ")", out object affected);
            DataRow row = Table.NewRow();
            for (int i = 0; i < fields.Length; i++)
            {
                if (Table.Columns.Contains((string)fields[i]))
                {
                    row[(string)fields[i]] = values[i];
                }
            }
            // The added row does not become the current record here, unlike ADO, which moves to
            // the new record.
            Table.Rows.Add(row);
        }

        public void Close()
        {
            Table = null;
            _view = null;
        }
    }
}
