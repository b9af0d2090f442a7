/*
 * Holds the names of the tenant table and the dynamic record table.
 */
namespace Bpm
{
    /// <summary>
    /// Table names.
    /// </summary>
    public static class TablesNames
    {
        public const string AbpTenants = "AbpTenants";
        public const string DynamicEntity = "DynamicEntity";
    }
}
