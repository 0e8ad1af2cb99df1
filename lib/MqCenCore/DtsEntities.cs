/*
 * Declares the field IDs and column names by which values are saved, for a user account and for an
 * asset, and lets a user account be marked terminated. A user account holds only its session and
 * record ID. Terminate finds the users project through the session, fills a FieldValueCollection
 * and hands it to that project's records for an update of the one ID.
 */
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A person of the users project.
    /// </summary>
    public partial class UserAccount
    {
        /// <summary>
        /// Each entry pairs a field ID with a column name. When saving, the ID is looked up in the
        /// project's field definitions first, and the name is used only when no definition has that
        /// ID. Member names and column names differ in places, such as EmployeeID for Employee_ID.
        /// </summary>
        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID");
            public static readonly DeclaredDtsField UserName = new DeclaredDtsField(2, "UserName");
            public static readonly DeclaredDtsField Full_Name = new DeclaredDtsField(3, "Full_Name");
            public static readonly DeclaredDtsField First_Name = new DeclaredDtsField(4, "First_Name");
            public static readonly DeclaredDtsField Last_Name = new DeclaredDtsField(5, "Last_Name");
            public static readonly DeclaredDtsField Email_1 = new DeclaredDtsField(6, "Email_1");
            public static readonly DeclaredDtsField EmployeeID = new DeclaredDtsField(7, "Employee_ID");
            public static readonly DeclaredDtsField Lunch_ID = new DeclaredDtsField(8, "Lunch_ID");
            public static readonly DeclaredDtsField Grade_Level = new DeclaredDtsField(9, "Grade_Level");
            public static readonly DeclaredDtsField Home_Room = new DeclaredDtsField(10, "Home_Room");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(11, "Location");
            public static readonly DeclaredDtsField EmploymentStatus = new DeclaredDtsField(12, "Employment_Status");
        }

        /// <summary>
        /// The constructor reads nothing from the database, and the ID is not checked against any
        /// record.
        /// </summary>
        public UserAccount(MqCensusSessionCore session, int id)
        {
            Session = session;
            ID = id;
        }

        public MqCensusSessionCore Session { get; }
        public int ID { get; }

        /// <summary>
        /// Marks the person's account terminated in the users project.
        /// </summary>
        public bool Terminate()
        {
            // The users project is the first project, by ID, with the SchoolUser template; when
            // there is none this is null and the next lines throw.
            VNProject users = Session.Projects.GetUsersProject();
            var values = new FieldValueCollection(users);
            values.Add(DtsFields.EmploymentStatus, EMPLOYMENT_STATUS_TERMINATED);
            // Update returns true whenever it finishes, so false never comes back from here; a
            // failure surfaces as an exception.
            return users.Records.Update(new[] { ID }, values);
        }

        private const int EMPLOYMENT_STATUS_TERMINATED = 3;
    }

    /// <summary>
    /// A resource (asset or person) of the assets project.
    /// </summary>
    public class Asset
    {
        /// <summary>
        /// Two similar members map to different columns: Status is the Asset_Status column, while
        /// ProvisioningStatus is the Status column.
        /// </summary>
        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID");
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(2, "tName");
            public static readonly DeclaredDtsField SerialNumber = new DeclaredDtsField(3, "Serial_Number");
            public static readonly DeclaredDtsField AssetTag = new DeclaredDtsField(4, "Asset_Tag");
            public static readonly DeclaredDtsField AssetType = new DeclaredDtsField(5, "Asset_Type");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(6, "Location");
            public static readonly DeclaredDtsField Model = new DeclaredDtsField(7, "Model");
            public static readonly DeclaredDtsField Manufacturer = new DeclaredDtsField(8, "Manufacturer");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(9, "Asset_Status");
            public static readonly DeclaredDtsField ProvisioningStatus = new DeclaredDtsField(10, "Status");
            public static readonly DeclaredDtsField Allocated_To_Person = new DeclaredDtsField(11, "Allocated_To_Person");
            public static readonly DeclaredDtsField To_Be_Deleted = new DeclaredDtsField(12, "To_Be_Deleted");
            public static readonly DeclaredDtsField LastAudit = new DeclaredDtsField(13, "LastAudit");
            public static readonly DeclaredDtsField User_Confirmation = new DeclaredDtsField(14, "User_Confirmation");
        }
    }
}
