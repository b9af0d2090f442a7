/*
 * Holds identifiers that are set once through init accessors and cannot change afterwards, with no
 * logic of its own.
 */
using System.Linq.Expressions;
using System.Web;


using Castle.Core.Internal;

using Microsoft.EntityFrameworkCore.Metadata;

namespace Bpm.DynamicQL
{
    internal sealed class FilterConversionContext
    {
        public string ResourceKey { get; init; }
        /// <summary>
        /// The nullable identifiers stay null when the creator leaves them unset.
        /// </summary>
        public int? ResourceDefinitionId { get; init; }
        public int? TenantId { get; init; }
        public long? UserId { get; init; }
        public string CorrelationId { get; init; }
    }
}
