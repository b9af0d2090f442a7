namespace Bpm
{
    /// <summary>
    /// Columns of "WorkflowActivityInstance" (and ProcessState of "WorkflowProcessInstance").
    /// </summary>
    public static class WorkflowActivityInstanceConsts
    {
        public const string ActivityState = "ActivityState";
        public const string ProcessState = "ProcessState";
        public const string ActivityCode = "ActivityCode";
        public const string ActivityGuid = "ActivityGuid";
    }
}
