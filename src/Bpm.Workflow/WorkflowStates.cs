namespace Bpm.Workflow
{
    /// <summary>
    /// State of a process instance ("WorkflowProcessInstance"."ProcessState").
    /// </summary>
    public enum ProcessState
    {
        Running = 0,
        Completed = 1,
        Cancelled = 2
    }

    /// <summary>
    /// State of an activity instance ("WorkflowActivityInstance"."ActivityState").
    /// </summary>
    public enum ActivityState
    {
        Active = 0,
        Completed = 1,
        Cancelled = 2
    }

    /// <summary>
    /// State of a task ("WorkflowTasks"."TaskState").
    /// </summary>
    public enum TaskState
    {
        Open = 0,
        Completed = 1,
        Cancelled = 2
    }

    /// <summary>
    /// Kind of an activity instance ("WorkflowActivityInstance"."ActivityType").
    /// </summary>
    public enum ActivityType
    {
        SysTask = 0,
        ServiceTask = 1,
        Event = 2
    }
}
