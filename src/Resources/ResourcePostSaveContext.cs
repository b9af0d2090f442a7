/*
 * Holds, set only at initialization, an entity, its resource key, a create flag and an optional
 * user id.
 */
using Bpm.Resource;

namespace Bpm.DynamicQL.Resources
{
    public sealed class ResourcePostSaveContext
    {
        public DynamicEntity Entity { get; init; }

        public string ResourceKey { get; init; }

        public bool IsCreate { get; init; }

        public long? CurrentUserId { get; init; }
    }
}
