namespace Bpm
{
    /// <summary>
    /// Columns of the process app data ("WorkflowAppInstance").
    /// </summary>
    public static class DynamicDataHelper
    {
        public const string AppCode = "AppCode";
    }
}
