/*
 * Windows service host for the mail integration work. Main runs the service. OnStart opens a
 * trusted session, reads the scan interval in minutes and starts a timer. Each tick stops the
 * timer, runs one IncomingMailMonitor pass with the shared RunningState as its stop signal, and
 * restarts the timer only if Running is still true. OnStop stops the timer and clears Running,
 * which the monitor checks between projects and integrations, so a pass in progress ends early.
 * The timer and the running state are static, so every tick shares them.
 */
using System;
using System.Configuration.Install;
using Microsoft.Win32;
using System.ServiceProcess;
using System.ComponentModel;
using MqRulesNET;
using MqCenCore;
using MqUtilsNET;
using System.Timers;
using System.Threading;


namespace MqMailCheck
{
    public class MqMailCheck : System.ServiceProcess.ServiceBase, IMqServiceControl
    {
        public static readonly string MqMailCheckServiceName = "MqMailCheck";
        public static readonly string MqMailCheckDisplayName = "Galvovan Mail Integration Agent";
        public static readonly string MqMailCheckHelpText = "HelpDesk Mail Integration Service";
        /// <summary>
        /// This default timer has no Elapsed handler. OnStart replaces it only when the interval is
        /// positive. If the interval is zero or less, or the session fails to open, the service
        /// runs but never processes mail.
        /// </summary>
        private static System.Timers.Timer _timer = new System.Timers.Timer();
        private static RunningState _runningState = new RunningState();
        private System.ComponentModel.Container components;

        public MqMailCheck()
        {
            InitializeComponent();

            ServiceName = MqMailCheckServiceName;
            MqEventLog.Source = MqMailCheckServiceName;
        }


        static void Main()
        {
            System.ServiceProcess.ServiceBase.Run(new System.ServiceProcess.ServiceBase[] { new MqMailCheck() });
        }


        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {

            MqCensusSessionCore session = new MqCensusSessionCore();
            try
            {
                string sDecodedServiceSession = "SERVICE_SESSION_KEY_PLACEHOLDER";

                VNLogonInfoFile vnLogonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(vnLogonInfo.User, vnLogonInfo.CenSessionFile, sDecodedServiceSession))
                {
                    int scanFrequency = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.PopagentPopRooMinutes));
                    if (scanFrequency > 0)
                    {
                        // The interval setting is in minutes, converted here to milliseconds. For
                        // example, 5 minutes gives 300000 ms.
                        _timer = new System.Timers.Timer(scanFrequency * 60 * 1000);
                        _timer.Elapsed += new ElapsedEventHandler(ExecuteTimer);
                        _timer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            finally
            {
                // The session is closed whether or not it opened, and the timer keeps running
                // after that.
                session.CloseSession();
            }
        }

        /// <summary>
        /// Timer event called every interval.
        /// Invokes connection to POP server to process all projects.
        /// </summary>
        private static void ExecuteTimer(Object source, ElapsedEventArgs e)
        {
            // Stopping the timer first prevents another tick from starting while this pass is
            // still running. Because the timer is restarted only after the pass, the wait is
            // measured from the end of each pass.
            _timer.Stop();

            IncomingMailMonitor PopAgent = new IncomingMailMonitor();

            // Running is set to true at the start of every tick. This also resets the flag left
            // over from the previous pass.
            _runningState.Running = true;
            PopAgent.ParentThread = _runningState;
            //current thread is here hence it dont update the log entry to stop. it is runningstate's job.
            PopAgent.Start(); 

            // Collects after each pass, in addition to the collections done inside the monitor.
            GC.Collect();

            // not again once OnStop has stopped the service while the mail was processed
            if (_runningState.Running)
            {
                // The timer restarts only when Running is still true. After OnStop has cleared the
                // flag, no further pass is scheduled.
                _timer.Start();
            }

        }
        /// <summary>
        /// Stop processing any new requests by the timer.
        /// </summary>
        protected override void OnStop()
        {
            _timer.Stop();
            _runningState.Running = false;
        }


        /// <summary>
        /// An explicit interface implementation, so it can only be called through an
        /// IMqServiceControl reference. It logs an error, then asks the service controller to stop
        /// this service by its own name.
        /// </summary>
        void IMqServiceControl.StopService()
        {
            MqEventLog.LogError("Stopping " + ServiceName + " service because an exception occured.");
            
            System.ServiceProcess.ServiceController svc = new System.ServiceProcess.ServiceController(ServiceName);
            svc.Stop();
        }
    }

    /// <summary>
    /// A plain settable flag shared between OnStop and the running monitor through the
    /// IMqServiceThread interface.
    /// </summary>
    class RunningState : IMqServiceThread
    {
        #region IMqServiceThread Members

        public bool Running
        {
            get;
            set;
        }

        #endregion
    }


}
