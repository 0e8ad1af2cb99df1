/*
 * Processes one mail integration's mailbox in two passes. The first pass covers the message UIDs
 * that MqMessageReader reports as new. The second covers the UIDs the integration lists as
 * unprocessed. Each UID goes through PrepareEmailAndProcess, which fetches the message through the
 * mail manager supplied by the caller and loads it into an MqEMail. It then checks eligibility,
 * hands the message to the integration's ProcessMail, and records the UID as processed or failed.
 * The mail manager is supplied by the caller; this class neither creates nor releases it.
 */
using System;
using System.Collections.Generic;
using MqRulesNET;
using MqPop;
using MqCenCore;
using ChilkatNative = CHILKATMAILLib2;
using MqUtilsNET;

namespace MqMailCheck
{
    /// <summary>
    /// Class that actually performs the mail processing.
    /// </summary>
    class MailboxProcessor
    {
        private IMqMailIntegration _mailIntegration;
        private VNProject _project;
        /// <summary>
        /// Supplied by the caller and shared with the other processors created during the same
        /// pass.
        /// </summary>
        private ChilkatNative.ChilkatMailMan2 _chilkatMailManager;
        /// <summary>
        /// Passed to MqEMail.Load for each fetched message.
        /// </summary>
        private bool _useTidyDLL;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="integration">
        /// The <c ref="IMqMailIntegration">IMqMailIntegration</c> defining the pop box to process.
        /// </param>
        /// <param name="project">
        /// The <c ref="VNProject">VNProject</c> to which the given integration is tied.
        /// </param>
        /// <returns>
        /// An instance of the MailboxProcessor class.
        /// </returns>
        public MailboxProcessor(IMqMailIntegration integration, VNProject project, ChilkatNative.ChilkatMailMan2 chilkatMailManager,bool useTidyDLL)
        {
            _mailIntegration = integration;
            _project = project;
            _chilkatMailManager = chilkatMailManager;
            _useTidyDLL = useTidyDLL;
        }

        /// <summary>
        /// Method to perform the new mail integration on the given used box.
        /// </summary>
        public void ProcessIncoming()
        {
            
            try
            {
                MqEventLog.LogInformation("Running E-mail Integration process for e-mail [" + _mailIntegration.EMailAddress + "], which is part of project [" + _project.Name + "].", MqEventLog.EventLogLevel.Verbose);
                
                MqMessageReader messageReader = new MqMessageReader();
                // The reader uses the project's own session. The result is a list of message UIDs,
                // each processed later through FetchEmail.
                List<string> newMessageList = messageReader.GetMessages(_chilkatMailManager,_mailIntegration, _project, _project.Session);

                MqEventLog.LogInformation("Processing Integration: " + _mailIntegration.Name + Environment.NewLine + "Found " + newMessageList.Count.ToString() + " new e-mail(s) to process",MqEventLog.EventLogLevel.Verbose);

                // One-based position used only in the log text. It is reset before the second
                // pass.
                int count = 1;

                //Step 1:  Process new emails
                foreach (string messageUID in newMessageList)
                {
                    MqEventLog.LogInformation("Processing message " + count.ToString() + " of " + newMessageList.Count.ToString() + " with UID '" + messageUID + "'. (ProcessIntegration - Integrating new e-mails)", MqEventLog.EventLogLevel.Verbose); 
                    // New messages run with both the timestamp check and recent-activity logging
                    // turned on.
                    PrepareEmailAndProcess(messageUID, true, true);
                    count++;
                }
                
                count = 1;

                // The integration supplies this list. Its entries are enumerated as strings and
                // treated as UIDs.
                System.Collections.ArrayList unprocessedEmails = _mailIntegration.GetUnprocessedEmails();

                if (unprocessedEmails.Count > 0)
                {
                    MqEventLog.LogInformation("Integrating '" + unprocessedEmails.Count.ToString() + "' e-mail(s) that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.Verbose);

                    //Step 2:  Process previously busted e-mails
                    foreach (string messageUID in unprocessedEmails)
                    {
                        MqEventLog.LogInformation("Processing message " + count.ToString() + " of " + unprocessedEmails.Count.ToString() + " with UID '" + messageUID + "'. (ProcessIntegration - Integrating e-mails marked as unprocessed)", MqEventLog.EventLogLevel.Verbose); 
                        // Both flags are false here, so the timestamp check is skipped. A message
                        // older than the integration timestamp is still processed on this pass.
                        PrepareEmailAndProcess(messageUID, false, false);
                        count++;
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Did not find any e-mails that were marked as 'unprocessed' by the Integrity process.", MqEventLog.EventLogLevel.Normal);
                }
            }
            catch (MqException me)
            {
                MqEventLog.LogError(me);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// Records an outcome for each UID that gets through without an exception. The UID is
        /// marked processed only when Load succeeds, the checks pass and ProcessMail returns true.
        /// Any other result marks it failed. For example, with timestamp logic on, a message dated
        /// before the integration TimeStamp sets blnProcessMail to false, then
        /// blnPreProcessingFailure to true, and is marked failed with its dates.
        /// </summary>
        private void PrepareEmailAndProcess(string messageUID, bool blnEnableTimestampLogic, bool blnEnableRecentActivityLogging)
        {                
            bool blnProcessMail = true;
            bool blnPreProcessingFailure = false;

            try
            {                           
                ChilkatNative.ChilkatEmail2 mail = _chilkatMailManager.FetchEmail(messageUID);
                MqEMail messageData = new MqEMail();
                
                if (messageData.Load(mail, _project,_useTidyDLL))
                {
                    if (blnEnableTimestampLogic)
                    {
                        // The comparison uses >=, so a message dated exactly at the timestamp is
                        // still eligible.
                        if (messageData.MessageDate >= _mailIntegration.TimeStamp)
                        {
                            MqEventLog.LogInformation("Message is eligible for integration - the message date '" + messageData.MessageDate.ToString("yyyy-MM-dd HH:mm:ss") + "' is newer than the integration timestamp '" + _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss") + "'. (PrepareEmailAndProcess)", MqEventLog.EventLogLevel.Verbose);
                        }
                        else
                        {
                            blnProcessMail = false;
                            MqEventLog.LogWarning("Message is NOT eligible for integration - it has already been processed. (PrepareEmailAndProcess)" + Environment.NewLine + "Message Date: " + messageData.MessageDate.ToString() + Environment.NewLine + messageData.ToString(), MqEventLog.EventLogLevel.Verbose);  
                        }
                    }

                    // The non-short-circuit | evaluates both checks. A null or empty value in
                    // either sender or recipients blocks processing.
                    if ((string.IsNullOrEmpty(messageData.From)) | (string.IsNullOrEmpty(messageData.Recipients)))
                    {
                        blnProcessMail = false;
                        MqEventLog.LogWarning("Message is NOT eligible for integration - Either the TO or the FROM is blank. (PrepareEmailAndProcess)" + Environment.NewLine + "Message Date: " + messageData.MessageDate.ToString() + Environment.NewLine + messageData.ToString(), MqEventLog.EventLogLevel.SubRoutine);
                    }

                    if (blnProcessMail == true)
                    {
                        // A false return from ProcessMail is recorded as a failure, the same as a
                        // message that was never eligible.
                        if (!_mailIntegration.ProcessMail(messageData, blnEnableTimestampLogic, blnEnableRecentActivityLogging))
                        {
                            blnPreProcessingFailure = true;
                        }
                        
                    }
                    else
                    {
                        blnPreProcessingFailure = true;
                    }

                    if (!blnPreProcessingFailure)
                    {
                        // Only a fully successful message reaches this mark. Every other path goes
                        // to the failed marking below.
                        _mailIntegration.MarkRecentlySeenEmailAsProcessed(messageUID, messageData.MessageDate,messageData.EmailUTCDate);
                    }
                }
                else
                {
                    // Load returned false. The failure flag set here also leads to the failed mark
                    // below.
                    MqEventLog.LogWarning("Message is NOT eligible for integration - The MqEmail representation of the message was null. (PrepareEmailAndProcess)", MqEventLog.EventLogLevel.SubRoutine);
                    blnPreProcessingFailure = true;
                }

                if ((blnPreProcessingFailure) && _mailIntegration != null)
                {
                    if (messageData != null)
                    {
                        _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID, messageData.MessageDate, messageData.EmailUTCDate);
                    }
                    else
                    {
                        _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from fetching, loading, processing or marking is only logged. In
                // that case the UID is marked neither processed nor failed.
                MqEventLog.LogError("Failed to process message with UID '" + messageUID + "'. (PrepareEmailAndProcess). Error: " + ex.Message, MqEventLog.EventLogLevel.SubRoutine);
            }
        
        }
    }
}
