/*
 * Holds the table names, the "userOu" alias and the column names that the task queries put into
 * their SQL text. They cover the app, process, activity, task, user, tenant and organization-unit
 * tables.
 */
namespace Bpm
{
    /// <summary>
    /// Table, alias and column names of the task queries.
    /// </summary>
    public static class DbConsts
    {
        public const string MainTable = "WorkflowAppInstance";
        public const string ProcessInstanceTable = "WorkflowProcessInstance";
        public const string TaskTable = "WorkflowTasks";
        public const string ActivityInstanceTable = "WorkflowActivityInstance";
        public const string UserTable = "AbpUsers";
        public const string TenantTable = "AbpTenants";
        public const string OrganizationUnitUserTable = "AbpUserOrganizationUnits";
        /// <summary>
        /// The SQL alias for AbpUserOrganizationUnits when it is joined.
        /// </summary>
        public const string OrganizationUnitUserTableAs = "userOu";

        public const string Id = "Id";
        public const string IdString = "Id";
        public const string DocumentString = "Document";
        public const string TenantId = "TenantId";
        public const string AppCode = "AppCode";
        public const string AppInstanceId = "AppInstanceId";
        public const string ActivityInstanceId = "ActivityInstanceId";
        public const string ActivityCode = "ActivityCode";
        public const string ActivityGuid = "ActivityGuid";
        public const string ActivityState = "ActivityState";
        /// <summary>
        /// These state columns hold the integer values of the enums of the same names: 0 is
        /// running, active or open, 1 completed, 2 cancelled.
        /// </summary>
        public const string ProcessState = "ProcessState";
        public const string TaskState = "TaskState";
        public const string AssignedToUserId = "AssignedToUserId";
        public const string CreatorUserId = "CreatorUserId";
        public const string CreationTime = "CreationTime";
        public const string UserId = "UserId";
        public const string OrganizationUnitId = "OrganizationUnitId";
    }
}
