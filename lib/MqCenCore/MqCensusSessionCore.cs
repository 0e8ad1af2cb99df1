using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Linq;
using CyneZo;
using MqDBTools404;

namespace MqCenCore
{
    /// <summary>
    /// What the Census application hands to a plug-in: who is signed in, and the census session file of their session.
    /// </summary>
    public interface IMqCenApp
    {
        string UserName { get; }
        string CenSessionFile { get; }
    }

    /// <summary>
    /// A Census session: the signed-in user, the data stores that the census session file names, the settings and the projects.
    /// </summary>
    public class MqCensusSessionCore : IMqCenApp
    {
        private readonly Dictionary<VNDataStore.DataStoreType, VNDataStore> _dataStores = new Dictionary<VNDataStore.DataStoreType, VNDataStore>();
        private string _connectionString;

        public MqCensusSessionCore()
        {
        }

        public MqCensusSessionCore(IMqCenApp cenApp)
        {
            OpenTrustedSession(cenApp.UserName, cenApp.CenSessionFile, "");
        }

        public string UserName { get; private set; }
        public string CenSessionFile { get; private set; }
        public IMqCenApp CenSessionApp
        {
            get => this;
        }

        public ConfigurationItemManager Settings
        {
            get => new ConfigurationItemManager(this);
        }

        public VNProjectCollection Projects { get; private set; }

        /// <summary>
        /// Opens the session for the named user, who must exist in the users data store.
        /// The census session file (XML) names the connection and each data store's database.
        /// </summary>
        public bool OpenTrustedSession(string userName, string cenSessionFile, string sessionKey)
        {
            CloseSession();
            XElement file = XElement.Load(cenSessionFile);
            _connectionString = (string)file.Attribute("Connection");
            foreach (XElement store in file.Elements("DataStore"))
            {
                VNDataStore.DataStoreType type = (VNDataStore.DataStoreType)Enum.Parse(typeof(VNDataStore.DataStoreType), (string)store.Attribute("Type"));
                _dataStores[type] = NewDataStore((string)store.Attribute("Database"));
            }
            DBTable users = new DBTable(DataStore(VNDataStore.DataStoreType.Users), "tblUser");
            if (!users.RecordExists(UserAccount.DtsFields.UserName.Name, userName))
            {
                CloseSession();
                return false;
            }
            UserName = userName;
            CenSessionFile = cenSessionFile;
            Projects = new VNProjectCollection(this);
            return true;
        }

        public void CloseSession()
        {
            foreach (VNDataStore ds in _dataStores.Values)
            {
                ds.MQDataStore.Close();
            }
            if (Projects != null)
            {
                foreach (VNProject project in Projects)
                {
                    project.Close();
                }
            }
            _dataStores.Clear();
            Projects = null;
        }

        internal VNDataStore NewDataStore(string database)
        {
            return new VNDataStore(new CMqDataStore(database, _connectionString + ";Database=" + database));
        }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            return _dataStores.TryGetValue(type, out VNDataStore ds) ? ds : null;
        }

        public VNProject OpenProject(int projectID)
        {
            return Projects.Get(projectID);
        }

        public VNProject OpenProject(string projectName)
        {
            return Projects.Get(projectName);
        }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            return Projects.Get(template);
        }
    }

    /// <summary>
    /// The service logon info file: User=name and CenSessionFile=path lines; a relative path is beside the file.
    /// </summary>
    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string value = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim())
                {
                    case "User":
                        User = value;
                        break;
                    case "CenSessionFile":
                        CenSessionFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), value);
                        break;
                }
            }
        }

        public string User { get; }
        public string CenSessionFile { get; }

        /// <summary>
        /// The CENSUS_LOGON_INFO_FILE environment variable, else the program's LogonInfoFile setting, else logoninfo.txt beside the program.
        /// </summary>
        public static string GetServiceLogonInfoFile()
        {
            return Environment.GetEnvironmentVariable("CENSUS_LOGON_INFO_FILE")
                ?? ConfigurationManager.AppSettings["LogonInfoFile"]
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logoninfo.txt");
        }
    }

    public class MqException : Exception
    {
        private MqException(Exception inner) : base(inner.Message, inner)
        {
        }

        public static MqException Wrap(Exception ex)
        {
            return ex as MqException ?? new MqException(ex);
        }

        public override string ToString()
        {
            return InnerException.ToString();
        }
    }

    public static class Constants
    {
        public const string FLD_DTS_FIELDS_ID = "nID";
    }
}
