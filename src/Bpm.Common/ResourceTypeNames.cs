namespace Bpm.Common
{
    public static class ResourceTypeNames
    {
        /// <summary>
        /// The table of records of dynamic resources.
        /// </summary>
        public const string DynamicEntity = "DynamicEntity";
    }
}
