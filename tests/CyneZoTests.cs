/*
 * These tests run the CyneZo data layer against the test database: choice tables and their
 * registration rows, DBTable's schema and record helpers, the SQL statement builder, field
 * definitions and alias lookups. Most tests create their own tables under names from
 * TestDb.NewName, so rows from one test or run never show up in another. The collection maps both
 * the Definition and the UserFieldSystem store types to the same data store. As a result, a choice
 * table is found whichever type it is looked up under, except in the test that builds its own
 * collection.
 */
using System.Linq;
using CyneZo;
using Xunit;

public class CyneZoTests
{
    private readonly VNDataStore _ds = TestDb.Open();
    /// <summary>
    /// Passed to every ChoiceTable so it can resolve its data store type to an actual database.
    /// </summary>
    private readonly VNDataStoreCollection _dsColl = new VNDataStoreCollection();

    public CyneZoTests()
    {
        // The same store under both types; the registration lookup test builds a separate
        // collection to tell them apart.
        _dsColl.Add(VNDataStore.DataStoreType.Definition, _ds);
        _dsColl.Add(VNDataStore.DataStoreType.UserFieldSystem, _ds);
    }

    /// <summary>
    /// Creates the table before adding names, since AddChoicesToDB writes into an existing table.
    /// </summary>
    private ChoiceTable NewChoiceTable(params string[] names)
    {
        var choices = new ChoiceTable(TestDb.NewName("tblChoice"), VNDataStore.DataStoreType.Definition, _dsColl);
        choices.CreateInDB(_ds);
        choices.AddChoicesToDB(names);
        return choices;
    }

    [Fact]
    public void ChoiceTableAddsNamesOnceWithNextIDs()
    {
        // "Red" is passed twice but stored once, so IDs run 1 to 3 with no gap. The second
        // CreateInDB on the existing table leaves its rows in place.
        var choices = NewChoiceTable("Red", "Green", "Red");
        choices.CreateInDB(_ds);
        choices.AddChoiceToDB("Blue");

        Assert.Equal(new[] { "1 Red", "2 Green", "3 Blue" }, new DataAccessChoiceTable(_ds, choices.SourceTableName).GetAll().Select(c => c.ID + " " + c.Name));
        // A newly added choice gets a SortID equal to its ID, so Blue has 3.
        Assert.Equal(3, choices.Get(3).SortID);
        Assert.True(choices.ValueExists(2));
        Assert.False(choices.ValueExists(4));
        Assert.True(choices.ValueExists("Green"));
        Assert.False(choices.ValueExists("Pink"));
        Assert.Equal(3, choices.GetID("Blue"));
        // A missing name gives 0, not an exception.
        Assert.Equal(0, choices.GetID("Pink"));

        // UpdateChoice rewrites both name and sort position of the row with ID 2.
        choices.UpdateChoice(2, new ChoiceValue { Name = "Lime", SortID = 9 });
        var updated = choices.Get(2);
        Assert.Equal("Lime", updated.Name);
        Assert.Equal(9, updated.SortID);
    }

    [Fact]
    public void ChoiceTableWithoutSortColumnTakesNextIDOnly()
    {
        string name = TestDb.NewName("tblPlain");
        _ds.ExecuteNonQuery("CREATE TABLE [" + name + "] ([nID] [int] NOT NULL, [tName] [varchar] (255) NULL)");
        var choices = new ChoiceTable(name, VNDataStore.DataStoreType.Definition, _dsColl);
        // With no sort column present, adding still numbers the rows from the next free ID, 1 then
        // 2.
        choices.AddChoicesToDB(new[] { "One", "Two" });
        Assert.Equal(new[] { 1, 2 }, _ds.Execute_GetIDs("SELECT [nID] FROM [" + name + "] ORDER BY [nID]"));
    }

    [Fact]
    public void ChoiceTableFromFieldFindsItsRegistration()
    {
        var field = new Field();
        // Field 101 of tblDtsFields carries the registration of tblLocation as a short static
        // one-column list with a custom order.
        field.LoadFromDatarow(_ds.ExecuteQuery("SELECT * FROM [tblDtsFields] WHERE [nID] = 101").Tables[0].Rows[0]);
        var choices = new ChoiceTable(field, _dsColl);
        Assert.Equal("tblLocation", choices.SourceTableName);
        Assert.Equal(ChoiceTable.Type.Short_Static_1Col, choices.ListType);
        Assert.True(choices.CustomOrder);
        Assert.Equal("Warehouse", choices.Get(2).Name);

        // Registered only in the user-field-system data store: found there.
        var other = new VNDataStoreCollection();
        // Here the Definition store is another database, so the registration can only be found
        // through the UserFieldSystem store.
        other.Add(VNDataStore.DataStoreType.Definition, TestDb.Open("census_assets"));
        other.Add(VNDataStore.DataStoreType.UserFieldSystem, _ds);
        Assert.Equal("tblLocation", new ChoiceTable(field, other).SourceTableName);
    }

    [Fact]
    public void ChoiceTableFromFieldLooksUpItsIDAndNameColumns()
    {
        string name = TestDb.NewName("tblCode");
        _ds.ExecuteNonQuery("CREATE TABLE [" + name + "] ([nCode] [int] NOT NULL, [tName] [varchar] (255) NULL, [tLabel] [varchar] (255) NULL)");
        _ds.ExecuteNonQuery("INSERT INTO [" + name + "] VALUES (7, 'Seven', 'Sept')");
        // The table must be registered first; the Field then points at nCode and tLabel rather
        // than the default ID and name columns.
        new ChoiceTable(name, VNDataStore.DataStoreType.Definition, _dsColl).RegisterInDB(_ds);
        var field = new Field { ChoiceTable = name, ChoiceTable_DSType = VNDataStore.DataStoreType.Definition, ChoiceTable_IDField = "nCode", ChoiceTable_NameField = "tLabel", ChoiceTable_Where = "" };
        var choices = new ChoiceTable(field, _dsColl);

        ChoiceValue value = choices.Get(7);
        Assert.Equal("7 Sept", value.ID + " " + value.Name);
        // Name checks go through tLabel, so "Sept" exists but "Seven" does not.
        Assert.True(choices.ValueExists(7));
        Assert.True(choices.ValueExists("Sept"));
        Assert.False(choices.ValueExists("Seven"));
        // The lookup list takes its names from tName.
        Assert.Equal(7, choices.GetID("Seven"));
    }

    [Fact]
    public void RegisterInDBInsertsOnceThenUpdates()
    {
        var choices = NewChoiceTable("A");
        choices.Name = "First";
        // The first RegisterInDB inserts the registration row; SetListType afterwards saves the
        // new name and type into that same row rather than adding another.
        choices.RegisterInDB(_ds);
        choices.Name = "Second";
        choices.SetListType(ChoiceTable.Type.Long_Dynamic_MCol);

        var rows = _ds.ExecuteQuery("SELECT * FROM [tblDtsFieldValueTables] WHERE [tSourceTableName] = '" + choices.SourceTableName + "'").Tables[0].Rows;
        Assert.Single(rows);
        Assert.Equal("Second", rows[0]["tName"]);
        Assert.Equal((int)ChoiceTable.Type.Long_Dynamic_MCol, rows[0]["nType"]);
    }

    [Fact]
    public void DBTableAddsAndDeletesFieldsOfEachType()
    {
        var choices = NewChoiceTable();
        var table = _ds.GetTable(choices.SourceTableName);
        Assert.True(table.Exists());
        Assert.False(new DBTable(_ds, "tblMissing").Exists());
        Assert.False(new DBTable(_ds, "tblDts").Exists());
        int columns = table.GetColumnCount();

        // Adds one column per DataType value, each asserted to exist right after it is added.
        foreach (DataType type in System.Enum.GetValues(typeof(DataType)))
        {
            Assert.True(table.AddField("f" + type, type, 20));
            Assert.True(table.FieldExists("f" + type));
        }
        // "fText" was already added by the loop; the column count check then shows no second
        // column was created.
        Assert.True(table.AddField("fText", DataType.Text, 20));
        Assert.Equal(columns + 13, table.GetColumnCount());

        _ds.ExecuteNonQuery("INSERT INTO [" + choices.SourceTableName + "] ([nID], [fText], [fMemo], [fCurrency], [fDecimal], [fPassword]) VALUES (1, 'abc', 'long', 12.5, 0.25, 'secret')");
        Assert.Equal("secret", table.GetRecordValue(1, "nID", "fPassword"));
        // A boolean column left unset in the insert reads back as false.
        Assert.Equal(false, table.GetRecordValue(1, "nID", "fBoolean"));
        Assert.Equal(12.5m, table.GetRecordValue(1, "nID", "fCurrency"));

        Assert.True(table.DeleteField("fMemo"));
        Assert.False(table.FieldExists("fMemo"));
        // Deleting a field that no longer exists still reports success, and the count drops by
        // only one.
        Assert.True(table.DeleteField("fMemo"));
        Assert.Equal(columns + 12, table.GetColumnCount());
    }

    [Fact]
    public void DBTableFindsRecords()
    {
        var table = _ds.GetTable(NewChoiceTable("Red", "Green", "Blue").SourceTableName);
        Assert.True(table.RecordExists(2, "nID"));
        Assert.False(table.RecordExists(7, "nID"));
        // This overload reports the found ID through out; a miss sets it to DBTable.ID_NotFound.
        Assert.True(table.RecordExists("tName", "Blue", out int found));
        Assert.Equal(3, found);
        Assert.False(table.RecordExists("tName", "Pink", out found));
        Assert.Equal(DBTable.ID_NotFound, found);
        var where = new SQLStatementBuilder();
        where.AddEqualCondition("tName", "Green");
        Assert.True(table.RecordExists(where));

        Assert.Equal(3, table.GetMax("nID", ""));
        // The second argument is a raw WHERE fragment; excluding Blue makes the maximum ID 2.
        Assert.Equal(2, table.GetMax("nID", "[tName] <> 'Blue'"));
        Assert.Equal("Green", table.GetRecordValue(2, "nID", "tName"));
        Assert.Equal(1, table.GetRecordID("tName", "Red", "nID"));
        Assert.Equal(DBTable.ID_NotFound, table.GetRecordID("tName", "Pink", "nID"));

        // Deletes only the rows matching the builder's condition, leaving Red and Blue.
        table.DeleteRecord(where);
        Assert.False(table.RecordExists("tName", "Green"));
        Assert.True(table.RecordExists("tName", "Red"));
    }

    [Fact]
    public void SQLStatementBuildsSelectCountRangeAndTopN()
    {
        var sql = new SQLStatement(SQLStatement.StatementType.Select) { Select = "[nID], [tName]", From = "[tblLocation]", Where = "[nID] > 0", OrderBy = "[tName] DESC" };
        // Clauses that are not set still emit their line breaks, so the exact text has empty lines
        // between WHERE and ORDER BY.
        Assert.Equal("SELECT [nID], [tName]\n FROM [tblLocation]\n WHERE [nID] > 0\n\n\n ORDER BY [tName] DESC ", sql.GetSQL());
        // The count form keeps the WHERE clause but drops ORDER BY, counting the two locations
        // with nID > 0.
        Assert.Equal(2, _ds.ExecuteScalar(sql.GetCountSQL().GetSQL()));
        Assert.DoesNotContain("ORDER BY", sql.GetCountSQL().GetSQL());

        // Fetches one row starting at the first, paged over [nID].
        var range = _ds.ExecuteQuery(sql.GetFetchRangeSQL(1, 1, "[nID]").GetSQL()).Tables[0];
        Assert.Equal("Head Office", Assert.Single(range.Rows.Cast<System.Data.DataRow>())["tName"]);

        sql.MakeTopN(1);
        // MakeTopN edits the statement in place, putting TOP 1 right after SELECT.
        Assert.StartsWith("SELECT  TOP 1 [nID]", sql.GetSQL());
        Assert.Equal("Warehouse", Assert.Single(_ds.ExecuteQuery(sql.GetSQL()).Tables[0].Rows.Cast<System.Data.DataRow>())["tName"]);

        var delete = new SQLStatement(SQLStatement.StatementType.Delete) { From = "[tblLocation]", Where = "[nID] = 9" };
        // A clone of a DELETE renders to the same SQL text.
        Assert.Equal(delete.GetSQL(), delete.Clone().GetSQL());
    }

    [Fact]
    public void DtsFieldDefLoadsCopiesAndWritesItself()
    {
        var field = new Field();
        field.LoadFromDatarow(_ds.ExecuteQuery("SELECT * FROM [tblDtsFields] WHERE [nID] = 102").Tables[0].Rows[0]);
        Assert.Equal("Serial Number", field.Name);
        Assert.Equal(DataType.Text, field.DataType);
        Assert.Equal("SerialNumber", field.GID);
        Assert.Equal("nID", field.ChoiceTable_IDField);
        Assert.Equal("tName", field.ChoiceTable_NameField);

        var copy = new DtsFieldDef(field);
        // Only the asked-for members are written, as number=value pairs joined by '&' with the
        // value URL-encoded, so the space becomes '+'.
        Assert.Equal("1=102&4=Serial+Number&31=SerialNumber", copy.ToString(DtsFieldDef.FLD_ID_ID, DtsFieldDef.FLD_ID_NAME, DtsFieldDef.FLD_ID_GID));
        Assert.Contains("&7=50&", copy.ToString());
        // With no arguments every member is written, giving 29 pairs.
        Assert.Equal(29, copy.ToString().Split('&').Length);

        var location = new Field();
        location.LoadFromDatarow(_ds.ExecuteQuery("SELECT * FROM [tblDtsFields] WHERE [nID] = 101").Tables[0].Rows[0]);
        Assert.Equal(3, location.DataSize);
        Assert.Equal("Location", location.GID);

        // The space, the dot and the '#' each become '_', giving "Serial_No__".
        Assert.Equal("Serial_No__", DtsFieldDef.EscapeFieldName("Serial No.#"));
    }

    [Fact]
    public void AliasTableMatchesNamesOrGivesNull()
    {
        // MatchValue gives only the aliases whose column equals the value; asked on nId, location
        // 1 has two aliases.
        Assert.Equal(new[] { "1 HQ" }, new DataAccessAliasTable(_ds, "tblLocation").MatchValue("tName", "HQ").Select(a => a.Id + " " + a.Name));
        Assert.Equal(2, new DataAccessAliasTable(_ds, "tblLocation").MatchValue("nId", "1").Count());
        // No match gives null rather than an empty sequence.
        Assert.Null(new DataAccessAliasTable(_ds, "tblLocation").MatchValue("tName", "Nowhere"));
    }

    [Fact]
    public void ChoiceValueLoadsAndUpdates()
    {
        var choices = NewChoiceTable("Red", "Green");
        var value = new ChoiceValue();
        value.Load(_ds.GetRow("SELECT * FROM [" + choices.SourceTableName + "] WHERE [nID] = 2"));
        Assert.Equal("Green", value.Name);
        Assert.Equal(2, value.SortID);
        // A row with no dependent value loads as 0.
        Assert.Equal(0, value.DependentValue);

        // Update can change the ID too: row 2 becomes row 5, so ID 2 no longer exists.
        value.Update(new ChoiceValue { ID = 5, Name = "Olive" }, choices);
        Assert.Equal("Olive", choices.Get(5).Name);
        Assert.False(choices.ValueExists(2));
    }
}
