/*
 * Holds the names of the tenant table and the dynamic record table.
 */
namespace Bpm
{
    /// <summary>
    /// Table names.
    /// </summary>
    public static class DbTableConst
    {
        public const string Tenants = "AbpTenants";
        public const string DynamicEntity = "DynamicEntity";
    }
}
