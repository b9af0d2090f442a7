/*
 * Describes one queryable field: key, data type, SQL template containing an {alias} token,
 * optional index hint and cast.
 */
using Bpm.DynamicQL.QueryBuilder.Dto;

namespace Bpm.DynamicQL.Fields
{
    public sealed class FieldDescriptor
    {
        public required string Key { get; init; }

        public required FieldDataType DataType { get; init; }

        public required string SqlExpressionTemplate { get; init; }

        public string IndexHint { get; init; }

        public string SqlCast { get; init; } = string.Empty;
    }
}
