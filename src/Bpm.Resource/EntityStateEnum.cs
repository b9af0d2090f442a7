namespace Bpm.Resource
{
    /// <summary>
    /// How a record came in: through the API or by an Excel import.
    /// </summary>
    public enum EntityStateEnum
    {
        Default = 0,
        Excel = 1
    }
}
