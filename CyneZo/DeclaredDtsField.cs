/*
 * Pairs a numeric field ID with a name and optional GID, read-only from outside, from which
 * DtsFieldDef builds a fuller definition.
 */
namespace CyneZo
{
    public class DeclaredDtsField
    {
        public DeclaredDtsField(int id, string name)
        {
            Name = name;
            ID = id;
        }

        public DeclaredDtsField(int id, string name, string gID)
        {
            Name = name;
            ID = id;
            GID = gID;
        }

        public int ID { get; private set; }
        public string Name { get; private set; } = "";
        public string GID { get; private set; } = "";
    }
}
