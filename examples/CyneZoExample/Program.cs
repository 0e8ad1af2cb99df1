// Runs one CyneZo job on the data store that the CENSUS_DB connection setting names, and prints what comes back.
// Usage: CyneZoExample.exe <job> <arguments...>; with no job it lists them.
using System;
using System.Collections.Generic;
using CyneZo;
using MqDBTools404;

class Program
{
    static void Main(string[] a)
    {
        // The connection string comes from the CENSUS_DB environment variable; when it is unset, a
        // built-in local connection string is used instead.
        string connection = Environment.GetEnvironmentVariable("CENSUS_DB") ?? "Server=127.0.0.1;Port=3307;User ID=census;Database=census_def";
        // The database name is read from the connection string's Database part, and the whole
        // string is passed on as the connection.
        var ds = new VNDataStore(new CMqDataStore(new MySqlConnector.MySqlConnectionStringBuilder(connection).Database, connection));
        var dsColl = new VNDataStoreCollection();
        // The one store is registered as both the definition and the user-field-system store, so
        // choice lookups of either type reach the same database.
        dsColl.Add(VNDataStore.DataStoreType.Definition, ds);
        dsColl.Add(VNDataStore.DataStoreType.UserFieldSystem, ds);
        // Both objects are built only when a second argument exists, and they take it as a table
        // name; with just a job they stay null, so every job that uses them needs that argument.
        ChoiceTable choices = a.Length > 1 ? new ChoiceTable(a[1], VNDataStore.DataStoreType.Definition, dsColl) : null;
        DBTable table = a.Length > 1 ? new DBTable(ds, a[1]) : null;
        // With no arguments the switch gets null and falls to the default branch, which lists the
        // jobs.
        switch (a.Length > 0 ? a[0] : null)
        {
            case "choice-create": choices.CreateInDB(ds); Console.WriteLine(table.Exists()); break;
            case "choice-add":
                // The names are the arguments after the job and table; for example "choice-add
                // Colors Red Blue" gives a length of 4 - 2 = 2, holding Red and Blue, and Math.Max
                // keeps the length from going negative.
                string[] names = new string[Math.Max(a.Length - 2, 0)];
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = a[i + 2];
                }
                choices.AddChoicesToDB(names);
                // After adding, control jumps to the listing job so that the table's full contents
                // are printed.
                goto case "choice-all";
            case "choice-get": ChoiceValue v = choices.Get(int.Parse(a[2])); Console.WriteLine($"{v.ID} {v.SortID} {v.Name}"); break;
            // An argument that parses as an integer is checked as a value ID, and any other text
            // is checked as a value name.
            case "choice-exists": Console.WriteLine(int.TryParse(a[2], out int id) ? choices.ValueExists(id) : choices.ValueExists(a[2])); break;
            case "choice-id": Console.WriteLine(choices.GetID(a[2])); break;
            case "choice-update": choices.UpdateChoice(int.Parse(a[2]), new ChoiceValue { Name = a[3] }); goto case "choice-all";
            case "choice-register": choices.Name = a[2]; choices.Caption = a[3]; choices.RegisterInDB(ds); goto case "choice-registry";
            case "choice-type": choices.SetListType((ChoiceTable.Type)Enum.Parse(typeof(ChoiceTable.Type), a[2])); goto case "choice-registry";
            case "choice-registry": Print(ds.ExecuteQuery("SELECT * FROM [tblDtsFieldValueTables] WHERE [tSourceTableName] = '" + a[1] + "'")); break;
            case "choice-all":
                foreach (IChoiceValue c in new DataAccessChoiceTable(ds, a[1]).GetAll())
                {
                    Console.WriteLine($"{c.ID} {c.Name}");
                }
                break;
            case "choice-field":
                // Here the second argument is a field ID from tblDtsFields, not a table name.
                Field field = LoadField(ds, a[1]);
                var fieldChoices = new ChoiceTable(field, dsColl);
                Console.WriteLine($"{fieldChoices.SourceTableName} {fieldChoices.ListType} {fieldChoices.IDField} {fieldChoices.NameField}: {fieldChoices.Get(int.Parse(a[2])).Name}");
                break;
            case "alias":
                IEnumerable<AliasTable> aliases = new DataAccessAliasTable(ds, a[1]).MatchValue(a[2], a[3]);
                if (aliases == null)
                {
                    Console.WriteLine("null");
                }
                else
                {
                    var aliasNames = new List<string>();
                    foreach (AliasTable x in aliases)
                    {
                        aliasNames.Add(x.Id + " " + x.Name);
                    }
                    Console.WriteLine(string.Join(", ", aliasNames));
                }
                break;
            case "field-exists": Console.WriteLine(table.FieldExists(a[2])); break;
            case "table-exists": Console.WriteLine(table.Exists()); break;
            case "add-field": Console.WriteLine(table.AddField(a[2], (DataType)Enum.Parse(typeof(DataType), a[3]), int.Parse(a[4])) + " " + table.GetColumnCount()); break;
            case "delete-field": Console.WriteLine(table.DeleteField(a[2]) + " " + table.GetColumnCount()); break;
            // The job branches on whether the third argument parses as an integer: if it does,
            // that integer goes with the second argument to the ID lookup; otherwise the second
            // and third arguments go to the out-parameter overload, and its out value is printed
            // too.
            case "record-exists": Console.WriteLine(int.TryParse(a[3], out int n) ? table.RecordExists(n, a[2]) : table.RecordExists(a[2], a[3], out n) + " " + n); break;
            case "max": Console.WriteLine(table.GetMax(a[2], a.Length > 3 ? a[3] : "")); break;
            case "value": Console.WriteLine(table.GetRecordValue(int.Parse(a[2]), "nID", a[3])); break;
            case "record-id": Console.WriteLine(table.GetRecordID(a[2], a[3], "nID")); break;
            case "columns": Console.WriteLine(table.GetColumnCount()); break;
            case "delete":
                var where = new SQLStatementBuilder();
                where.AddEqualCondition(a[2], a[3]);
                table.DeleteRecord(where);
                // Prints whether a record matching the same condition still exists after the
                // delete.
                Console.WriteLine(table.RecordExists(a[2], a[3]));
                break;
            case "sql":
                // In this job the four arguments after the job are the SELECT, FROM, WHERE and
                // ORDER BY parts, and the fifth goes to GetFetchRangeSQL.
                var sql = new SQLStatement(SQLStatement.StatementType.Select) { Select = a[1], From = a[2], Where = a[3], OrderBy = a[4] };
                Console.WriteLine(sql.GetSQL() + "\n--\n" + sql.GetCountSQL() + "\n--\n" + sql.GetFetchRangeSQL(0, 1, a[5]));
                // MakeTopN changes the statement itself, so the text printed next and the query
                // run after it both use the changed form.
                sql.MakeTopN(1);
                Console.WriteLine("--\n" + sql + "\n--");
                Print(ds.ExecuteQuery(sql.GetSQL()));
                break;
            case "field":
                Field def = LoadField(ds, a[1]);
                Console.WriteLine(def.ToString() + "\n" + def.ToString(DtsFieldDef.FLD_ID_ID, DtsFieldDef.FLD_ID_NAME, DtsFieldDef.FLD_ID_GID));
                Console.WriteLine(new DtsFieldDef(def).ToString(DtsFieldDef.FLD_ID_NAME) + " " + DtsFieldDef.EscapeFieldName(def.Name));
                break;
            default:
                Console.WriteLine("jobs: choice-create|choice-add|choice-get|choice-exists|choice-id|choice-update|choice-register|choice-type|choice-all|choice-field|alias|"
                    + "field-exists|table-exists|add-field|delete-field|record-exists|max|value|record-id|columns|delete|sql|field");
                break;
        }
    }

    /// <summary>
    /// The ID is parsed as an integer before it enters the query, so non-numeric text throws
    /// FormatException. The first row found is loaded, and no row at all throws on Rows[0].
    /// </summary>
    static Field LoadField(VNDataStore ds, string id)
    {
        var field = new Field();
        field.LoadFromDatarow(ds.ExecuteQuery("SELECT * FROM [tblDtsFields] WHERE [nID] = " + int.Parse(id)).Tables[0].Rows[0]);
        return field;
    }

    /// <summary>
    /// Only the first result table is printed, one line per row, with the row's values joined by a
    /// bar.
    /// </summary>
    static void Print(System.Data.DataSet result)
    {
        foreach (System.Data.DataRow row in result.Tables[0].Rows)
        {
            Console.WriteLine(string.Join(" | ", row.ItemArray));
        }
    }
}
