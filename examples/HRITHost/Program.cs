// Does the Census application's part for the HR/IT action plug-in: opens a trusted session from the service logon
// info file (the CENSUS_LOGON_INFO_FILE setting) and calls MqHRITActionExec with the choice on its command line.
//   HRITHost.exe employee <employeeID> <provisioning|deprovisioning>
//   HRITHost.exe resource <resourceID> <resourceStatus> <provisioning|deprovisioning>
//   HRITHost.exe execute
using System;
using CyneZo;
using MqCenCore;

class Program
{
    static int Main(string[] a)
    {
        var logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
        var session = new MqCensusSessionCore();
        if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
        {
            Console.Error.WriteLine("The session could not be opened for " + logon.User);
            return 1;
        }
        try
        {
            // Resources are read from the Assets project's MQSys store; actions go to its Action
            // store.
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            MqDBTools404.CMqDataStore resourcesDat = assets.DataStore(VNDataStore.DataStoreType.MQSys).MQDataStore;
            MqDBTools404.CMqDataStore actionsDat = assets.DataStore(VNDataStore.DataStoreType.Action).MQDataStore;
            var plugIn = new MqHRITActionExec.MqHRITActionExec();
            // With no arguments, the usage branch is taken.
            switch (a.Length > 0 ? a[0] : "")
            {
                case "employee":
                    // A missing argument, a non-numeric ID or an unknown type name throws; the
                    // finally still closes the session. Enum.Parse is case-sensitive, so type
                    // names must match the enum members exactly.
                    plugIn.AddActionsToBeExecuted(resourcesDat, actionsDat, int.Parse(a[1]), EventType(a[2]), session.CenSessionApp);
                    break;
                case "resource":
                    plugIn.AddActionsToBeExecutedByResource(resourcesDat, actionsDat, int.Parse(a[1]), int.Parse(a[2]), EventType(a[3]), session.CenSessionApp);
                    break;
                case "execute":
                    plugIn.ExecuteActions(session);
                    break;
                default:
                    // Exit code 1 covers both a failed session open and an unknown choice; 0 means
                    // the plug-in call returned.
                    Console.Error.WriteLine("choices: employee <id> <type> | resource <id> <status> <type> | execute");
                    return 1;
            }
        }
        finally
        {
            session.CloseSession();
        }
        return 0;
    }

    static MqHRITActionExec.actionEventType EventType(string name)
    {
        return (MqHRITActionExec.actionEventType)Enum.Parse(typeof(MqHRITActionExec.actionEventType), name);
    }
}
