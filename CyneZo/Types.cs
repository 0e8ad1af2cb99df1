/*
 * Holds shared types for the data layer: a field class with no members of its own, enums for field
 * data types, table roles and sort direction, and interfaces for choice values, alias tables and
 * data access of one entity kind. SQLStatementBuilder.Sort reads OrderDirection.
 */
using System.Collections.Generic;

namespace CyneZo
{
    /// <summary>
    /// A field of a project's data set, as defined in tblDtsFields.
    /// </summary>
    public class Field : DtsFieldDef
    {
    }

    /// <summary>
    /// Numbering starts at 1, so a value of 0 matches no named data type.
    /// </summary>
    public enum DataType
    {
        Text = 1,
        Number = 2,
        Date = 3,
        Time = 4,
        DateTime = 5,
        Memo = 6,
        SingleChoice = 7,
        MultiChoice = 8,
        Boolean = 9,
        Currency = 10,
        Decimal = 11,
        Password = 12,
        HTML = 13
    }

    public enum TableRelationshipType
    {
        eMainTable = 0,
        eSubTable = 1
    }

    /// <summary>
    /// Sort emits DESC only for Descending, and every other value gives ASC.
    /// </summary>
    public enum OrderDirection
    {
        Ascending = 0,
        Descending = 1
    }

    /// <summary>
    /// A choice pairs a numeric ID with its display Name.
    /// </summary>
    public interface IChoiceValue
    {
        int ID { get; set; }
        string Name { get; set; }
    }

    /// <summary>
    /// Has no members, so a class that implements it gains nothing but the type.
    /// </summary>
    public interface IAliasTable
    {
    }

    /// <summary>
    /// Data access of one kind of entity.
    /// </summary>
    public interface IDAC<T>
    {
        void Delete();
        T FindEntityById(int id);
        int Insert();
        IEnumerable<T> MatchValue(string queryField, string filter);
        IEnumerable<T> Query(string queryField, string orderField, OrderDirection direction, int indexFrom, int count, string filter);
        void Update();
    }
}
