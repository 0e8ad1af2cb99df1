/*
 * Reads named settings, as text or as yes/no, from the tblSettings table of the session's
 * definition data store. Each call runs a new query, and nothing is cached.
 */
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The settings: rows (tName, tValue) of tblSettings in the definition data store.
    /// </summary>
    public class ConfigurationItemManager
    {
        /// <summary>
        /// Each member's name is looked up as the tName text itself, so renaming a member changes
        /// which row it reads.
        /// </summary>
        public enum Setting
        {
            AccountType,
            ActExecMode,
            ActionsExecutionMode,
            ADPassword,
            ADServerPath,
            ADUser,
            AzureAuthEnabled,
            CMProjectName,
            DefaultLang,
            EmailFrom,
            GoogleAuthURL,
            GoogleClientID,
            GoogleClientSecret,
            GoogleDirectoryURL,
            GoogleTokenURL,
            HDProjectName,
            HGHRITSetDeprovisionedPhysAssetDelete,
            LocalizationCulture,
            MSAzureAuthEnabled,
            PopagentPopRooMinutes,
            SMTPPort,
            SMTPServer,
            TidyMessagesBeforeParsing,
            WebJobDataSource,
            WebSessionPath,
            WebToolsPassword,
            WebToolsUser
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItemManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The setting's value; "" when it is not set.
        /// </summary>
        public string GetSettingValue(Setting setting)
        {
            var sql = new SQLStatementBuilder();
            sql.Select("tValue", "tblSettings");
            sql.AddEqualCondition("tName", setting.ToString());
            return _session.DataStore(VNDataStore.DataStoreType.Definition).ExecuteScalar(sql).IfNull();
        }

        public YesNo.Values GetSettingValueYN(Setting setting)
        {
            // The value is trimmed and upper-cased first, so " yes " becomes YES and gives eYes. Y
            // also gives eYes, as does any value that IfNullL turns into a nonzero number;
            // everything else gives eNo.
            string value = GetSettingValue(setting).Trim().ToUpperInvariant();
            return value == "Y" || value == "YES" || value.IfNullL() != 0 ? YesNo.Values.eYes : YesNo.Values.eNo;
        }
    }
}
