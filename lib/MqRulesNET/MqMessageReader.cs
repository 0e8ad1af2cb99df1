using System.Collections.Generic;
using MqCenCore;
using MqRulesNET;
using ChilkatNative = CHILKATMAILLib2;

namespace MqPop
{
    /// <summary>
    /// Reads a mail integration's POP3 box.
    /// </summary>
    public class MqMessageReader
    {
        /// <summary>
        /// The UIDs of the messages in the integration's box that it has not seen yet; the mail manager is left on that box.
        /// </summary>
        public List<string> GetMessages(ChilkatNative.ChilkatMailMan2 mailman, IMqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            mailman.MailHost = integration.PopHost;
            mailman.MailPort = integration.PopPort;
            mailman.PopUsername = integration.PopUser;
            mailman.PopPassword = integration.PopPassword;
            var seen = new HashSet<string>(integration.GetRecentlySeenEmails());
            var uids = new List<string>();
            foreach (string uid in mailman.GetUidls())
            {
                if (!seen.Contains(uid))
                {
                    uids.Add(uid);
                }
            }
            return uids;
        }
    }
}
