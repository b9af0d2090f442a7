#nullable disable
namespace Bpm.Resources.Cache
{
    /// <summary>
    /// What the query and write managers need of a resource definition: its id and Form.io JSON.
    /// </summary>
    public class ResourceDefinitionCacheItem
    {
        public int Id { get; set; }
        public string JsonDefinition { get; set; }
    }
}
