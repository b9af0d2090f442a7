/*
 * Carries a resource key with a dynamic flag, optional id, and table and column names.
 */
namespace Bpm.DynamicQL.QueryBuilder.Dto;

public class ResourceKey
{
    public string Key { get; set; }
    public bool IsDynamic { get; set; }
    public int? Id { get; set; }
    public string TableName { get; set; }
    public string ColumnName { get; set; }

}
