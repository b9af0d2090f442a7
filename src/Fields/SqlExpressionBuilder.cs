/*
 * Turns a FieldDescriptor into three SQL forms by putting the given alias into its template: the
 * raw expression, the expression with the descriptor's cast, and the form meant for comparisons.
 */
using System;

namespace Bpm.DynamicQL.Fields
{
    public sealed class SqlBuiltExpression
    {
        public required string RawExpr { get; init; }
        public required string TypedExpr { get; init; }
        public required string ComparableExpr { get; init; }
    }

    public static class SqlExpressionBuilder
    {
        public static SqlBuiltExpression Build(FieldDescriptor descriptor, string alias)
        {
            var rawExpr = descriptor.SqlExpressionTemplate.Replace("{alias}", alias, StringComparison.Ordinal);
            var typedExpr = string.IsNullOrWhiteSpace(descriptor.SqlCast)
                ? rawExpr
                : "(" + rawExpr + ")" + descriptor.SqlCast;
            // Strings are wrapped in COALESCE so NULL compares as ''. Json stays uncast. Other
            // types use the cast form, for example (("d"."Document"->>'amount'))::numeric.
            var comparableExpr = descriptor.DataType switch
            {
                FieldDataType.String => "COALESCE(" + rawExpr + ", '')",
                FieldDataType.Json => rawExpr,
                _ => typedExpr,
            };

            return new SqlBuiltExpression
            {
                RawExpr = rawExpr,
                TypedExpr = typedExpr,
                ComparableExpr = comparableExpr,
            };
        }
    }
}
