/*
 * Declares the COM-visible interface through which the Census application calls the HR/IT action
 * plug-in to perform actions and queue them by employee or by resource. Alongside it sit the event
 * enum and the status enums that the handlers use for resources, provisioning and employment.
 */
using System.Runtime.InteropServices;
using MqCenCore;
using MqCenX20;
using MqDBTools404;

namespace MqHRITActionExec
{
    /// <summary>
    /// What the Census application calls of the HR/IT action plug-in.
    /// </summary>
    [ComVisible(true)]
    public interface IMqHRITActionExec
    {
        void PerformActions(CMqProject actionsMqProject, IMqCenApp cenApp);
        void AddActionsToBeExecuted(CMqDataStore resourcesDat, CMqDataStore actionsDat, int employeeID, actionEventType type, IMqCenApp cenApp);
        void AddActionsToBeExecutedByResource(CMqDataStore resourcesDat, CMqDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, IMqCenApp cenApp);
    }

    /// <summary>
    /// The event that an action belongs to (the Event_Type of the action).
    /// </summary>
    public enum actionEventType
    {
        /// <summary>
        /// VNAssetMgr casts Request_Type to this enum, so a stored 1 or 2 selects the event.
        /// </summary>
        provisioning = 1,
        deprovisioning = 2
    }

    public static class MqEnumsHRIT
    {
        public enum EmploymentStatus { ACTIVE = 1, TERMINATED = 3 }
        public enum ProvisioningStatus { PROVISIONING = 1, PROVISIONED = 2, DEPROVISIONING = 4, DEPROVISIONED = 5 }
        /// <summary>
        /// Reuses the ProvisioningStatus numbers, so 4 and 5 mean the same in both enums.
        /// </summary>
        public enum DeprovResourceStatus { IN_PROGRESS = ProvisioningStatus.DEPROVISIONING, COMPLETE = ProvisioningStatus.DEPROVISIONED }
        /// <summary>
        /// Unlike the other statuses, UNASSIGNED is 0, while DEPROVISIONED shares the number 5.
        /// </summary>
        public enum ResourceStatus { UNASSIGNED = 0, DEPROVISIONED = ProvisioningStatus.DEPROVISIONED }
        public enum AssetStatus { ALLOCATED = 1, UNALLOCATED = 2 }
        public enum ResourceType { ASSET = 1, PERSON = 2 }
        public enum ResourceSubType { PHYSICAL = 1, VIRTUAL = 2 }
        /// <summary>
        /// TRUE is -1, not 1.
        /// </summary>
        public enum Boolean { FALSE = 0, TRUE = -1 }
        public enum DateFields { DateTime = MqSQL10.CMqSQLWhereHelperClass.FIELD_TYPE_DATE_TIME, Time = MqSQL10.CMqSQLWhereHelperClass.FIELD_TYPE_TIME }
        public enum WebJobDataSource { SINGLE_ROW_FOR_EMPLOYEE = 1, MULTIPLE_ROWS_FOR_EMPLOYEE = 2 }
    }
}
