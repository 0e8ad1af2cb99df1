/*
 * Holds one alias row: its id, its name and a composite id.
 */
namespace CyneZo
{
    public class AliasTable : IAliasTable
    {
        public int CompositeID { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
