/*
 * Holds the table names of workflow app instances, process instances, activity instances and tasks
 * as constants for query text.
 */
namespace Bpm.Resource
{
    /// <summary>
    /// Names of the workflow tables.
    /// </summary>
    public static class ResourceConst
    {
        public const string WorkflowAppInstance = "WorkflowAppInstance";
        public const string WorkflowProcessInstance = "WorkflowProcessInstance";
        public const string WorkflowActivityInstance = "WorkflowActivityInstance";
        public const string WorkflowTasks = "WorkflowTasks";
    }
}
