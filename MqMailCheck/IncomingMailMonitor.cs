/*
 * Runs one full mail-integration pass over every project on the server and logs the process's
 * private memory before and after. Start calls ProcessMailForAllProjects, which opens a trusted
 * service session and creates one Chilkat mail manager. That manager and the tidy setting are
 * shared by a MailboxProcessor for each enabled integration of each project that supports mail
 * integration. The optional ParentThread flag is checked between projects and between
 * integrations, so a stop request ends the pass early. All exceptions are logged rather than
 * thrown.
 */
using System;
using System.Diagnostics;
using MqRulesNET;
using MqCenCore;
using MqUtilsNET;
using ChilkatNative = CHILKATMAILLib2;

namespace MqMailCheck
{
    /// <summary>
    /// This class serves as the core execution element of the Mail Integration service.  It it
    /// responsible for firing all of the necessary legacy code necessary to perform the actual
    /// mail processing.
    /// </summary>
    public class IncomingMailMonitor
    {
        private TimeSpan serviceFrequency = new TimeSpan(0, 2, 0);
        private int intIntegritySleepCounter;
        private int _mailIntegrityInterval = 0;
        /// <summary>
        /// Read from the settings on every pass in ProcessMailForAllProjects, then handed to each
        /// MailboxProcessor created during that pass.
        /// </summary>
        private bool _useTidyDLL = false;
        
        public IncomingMailMonitor()
        {
        }


        /// <summary>
        /// Destructor
        /// </summary>
        ~IncomingMailMonitor()
        {
        }

        /// <summary>
        /// Optional stop signal. When it is set, its Running value is read before each project and
        /// each integration. When it is null, nothing can interrupt the pass.
        /// </summary>
        public IMqServiceThread ParentThread { get; set; }
        
        public void Start()
        {
            // Every exception is caught and logged here, so a failed pass never propagates to the
            // caller.
            try
            {
                //Core of HD Mail Integration Service.
                int iIndex = 1;
                // The same Process object is refreshed after the pass so the second reading is
                // current. iIndex stays 1, so both log lines carry the label Memory1.
                Process curProc = Process.GetCurrentProcess();
                long memused = curProc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory" + iIndex + ":" + memused + "," + curProc.Id);
                ProcessMailForAllProjects();
                curProc.Refresh();
                memused = curProc.PrivateMemorySize64;                
                MqEventLog.LogInformation("Memory" + iIndex + " after all projects :" + memused + "," + curProc.Id);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns null if construction or unlocking throws. The caller treats null as a reason to
        /// skip every project in this pass.
        /// </summary>
        private ChilkatNative.ChilkatMailMan2 InitializeChilkatManager()
        {
            ChilkatNative.ChilkatMailMan2 mailman = null;
            try
            {
                mailman = new ChilkatNative.ChilkatMailMan2();
                mailman.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + Environment.NewLine + "Additional Info: " + ex.Message);
            }

            return mailman;
        }

        /// <summary>
        /// Iterates through the projects on the server and, for each one, fetches all of 
        /// the incoming mail and processes it.
        /// </summary>
        private void ProcessMailForAllProjects()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            
            try
            {
                //Start Processing..
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessMailForAllProjects, Process all projects ", MqEventLog.EventLogLevel.Diagnostic);

                // The service logon file supplies the user and session file. If OpenTrustedSession
                // returns false, no project is processed, but the steps after this block still
                // run.
                VNLogonInfoFile vnLogonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(vnLogonInfo.User, vnLogonInfo.CenSessionFile, "SERVICE_SESSION_KEY_PLACEHOLDER"))
                {
                    ChilkatNative.ChilkatMailMan2 chilkatMailManager = InitializeChilkatManager();
                    if (chilkatMailManager != null)
                    {
                        int tidyMessages = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.TidyMessagesBeforeParsing));
                        
                        // Only the values 0 and 1 turn tidying on. For example, a setting of 2
                        // sets the flag to false.
                        if(tidyMessages == 0 || tidyMessages ==1)
                        {
                            _useTidyDLL = true;
                        }
                        else
                        {
                            _useTidyDLL = false;
                        }

                        foreach (VNProject p in session.Projects)
                        {
                            // Breaking here leaves the remaining projects untouched. The finally
                            // block still closes the session.
                            if ((ParentThread != null) && (!ParentThread.Running))
                            {
                                break;
                            }

                            // Every project is opened, including those that fail the
                            // mail-integration feature check just below.
                            session.OpenProject(p.ID);
                            if (p.SupportsFeature(VNProject.ProjectFeature.MailIntegration))
                            {
                                ProcessIntegrationsForProject(p, session, chilkatMailManager);
                                // The project's temp attachment folder is removed after all of
                                // that project's integrations have run.
                                DeleteTempAttachDir(p);
                            }
                        }

                    }

                    chilkatMailManager = null;
                }


                // This runs whether or not the session opened, because it sits outside the session
                // check.
                IncomingEmailIntegrityChecker integrityChecker = new IncomingEmailIntegrityChecker();
                integrityChecker.Start();

                // The collect, wait for finalizers, collect sequence first runs the finalizers of
                // objects that are no longer referenced, then reclaims whatever those finalizers
                // released.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                // The finally block closes the session even when an exception was thrown, and
                // disposes it when the runtime type implements IDisposable.
                session.CloseSession();

                if (session is IDisposable)
                {
                    ((IDisposable)session).Dispose();
                    session = null;
                }
            }
        }


        /// <summary>
        /// Iterates through the given project's integrations and, for each one, fetches all of 
        /// that integration's new incoming mail and processes it.
        /// </summary>
        /// <param name="project">
        /// A <c ref="MqCenCore.VNProject">VNProject</c> object that identifies the project whose
        /// integrations to iterate.
        /// </param>
        private void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session, ChilkatNative.ChilkatMailMan2 chilkatMailManager)
        {
            // Any failure while loading the integration list is caught by the outer handler, which
            // skips the whole project.
            IMqMailIntegrationCollection integrationCollection = null;

            try
            {
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessIntegrationsForProject, Processing project: " + project.Name, MqEventLog.EventLogLevel.Diagnostic);
                integrationCollection = new MqMailIntegrationManager(session, project).GetMailIntegrations();
                // Each key is converted to Int32 and used to look up its integration, in the order
                // the key array holds them.
                Array keys = (Array)integrationCollection.Keys;
                
                for(int i=0;i<keys.Length; i++)
                {
                    if ((ParentThread != null) && (!ParentThread.Running))
                    {
                        break;
                    }

                    // Errors are caught per integration, so one bad mailbox is logged and the loop
                    // moves on to the next.
                    try
                    {
                        IMqMailIntegration curIntegration = integrationCollection.GetItem(Convert.ToInt32(keys.GetValue(i)));
                        // Disabled integrations are skipped without creating a processor.
                        if (curIntegration.Enabled)
                        {
                            MailboxProcessor processor = new MailboxProcessor(curIntegration, project, chilkatMailManager,_useTidyDLL);
                            processor.ProcessIncoming();
                        }
                    }
                    catch (Exception ex)
                    {
                        //Continue with next..
                        MqEventLog.LogError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Deletes the project's temporary data folder recursively, including all contents. Any I/O
        /// error is logged instead of thrown.
        /// </summary>
        private void DeleteTempAttachDir(VNProject project)
        {
            try
            {
                string sTempData = project.DataFilesTempLocation;
                if (System.IO.Directory.Exists(sTempData))
                {
                    System.IO.Directory.Delete(sTempData, true);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

    }
}
