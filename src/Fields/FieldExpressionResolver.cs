/*
 * Turns a user-supplied field selector such as "m.addr.city" into a built SQL expression plus the
 * FieldDescriptor behind it. Resolve first qualifies the selector with the main alias and splits
 * it at the first dot into a table alias and a row-item path. A supplied field catalog takes
 * precedence. Otherwise the alias is looked up in the table map, and the expression is chosen by
 * the kind of table: a quoted column for mapped tables and for static columns of dynamic entities,
 * or a JSON lookup into the document column. Every descriptor built here is typed String with no
 * cast.
 */
using Abp.UI;
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.QueryBuilder.Dto;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bpm.DynamicQL.Fields
{
    internal static class FieldExpressionResolver
    {
        /// <summary>
        /// Without a catalog, the alias must exist in tableNames, or a UserFriendlyException is
        /// thrown. With a catalog, the table map is not consulted. Example: selector "name" with
        /// mainAlias "m" becomes "m.name", giving alias "m" and row item "name".
        /// </summary>
        public static SqlBuiltExpression Resolve(
            string selector,
            IDictionary<string, ResourceKey> tableNames,
            string mainAlias,
            IFieldCatalog fieldCatalog,
            out string qualifiedSelector,
            out FieldDescriptor descriptor)
        {
            qualifiedSelector = Qualify(selector, mainAlias);

            var (alias, rowItemName) = SplitSelector(qualifiedSelector);
            if (fieldCatalog is not null)
            {
                descriptor = fieldCatalog.Resolve(qualifiedSelector);

                return SqlExpressionBuilder.Build(descriptor, alias);
            }

            if (!tableNames.TryGetValue(alias, out var tableKey))
            {
                throw new UserFriendlyException("Unknown table alias in selector: " + selector);
            }

            var rowItemSelector = SplitSelector(qualifiedSelector).Item2;
            // Only the first segment of the row-item path, normalized, is tested against the
            // static column names.
            var treeName = NormalizeHelper.NormalizeDefaultColumnNames(rowItemSelector
                .Split('.')[0]);

            if (!tableKey.IsDynamic)
            {
                // Mapped tables read a real column. The name is normalized for the table and has
                // any double quotes doubled so it stays inside the quoted identifier.
                var columnName = NormalizeHelper.ColumnNames(rowItemSelector, tableKey.Key);
                descriptor = new FieldDescriptor
                {
                    Key = qualifiedSelector,
                    DataType = FieldDataType.String,
                    SqlExpressionTemplate = "\"{alias}\".\"" + EscapeIdentifier(columnName) + "\"",
                    SqlCast = string.Empty
                };
                return SqlExpressionBuilder.Build(descriptor, alias);
            }

            // A static column of a dynamic entity is read directly by its normalized first
            // segment, and any further path segments are not used.
            if (ColumnNames.DynamicEntityStaticColumns.Contains(treeName))
            {
                descriptor = new FieldDescriptor
                {
                    Key = qualifiedSelector,
                    DataType = FieldDataType.String,
                    SqlExpressionTemplate = "\"{alias}\".\"" + treeName + "\"",
                    SqlCast = string.Empty
                };
                return SqlExpressionBuilder.Build(descriptor, alias);
            }

            // A dotted path becomes a Postgres #>> text lookup. Example: "addr.city" gives
            // '{addr,city}'. Empty segments from doubled dots are dropped.
            if (rowItemSelector.Contains('.'))
            {
                var pathValue = EscapeLiteral(string.Join(",", rowItemSelector.Split('.', StringSplitOptions.RemoveEmptyEntries)));
                descriptor = new FieldDescriptor
                {
                    Key = qualifiedSelector,
                    DataType = FieldDataType.String,
                    SqlExpressionTemplate = "(\"{alias}\".\"" + ColumnNames.Document + "\"#>> '{" + pathValue + "}')",
                    SqlCast = string.Empty
                };
                return SqlExpressionBuilder.Build(descriptor, alias);
            }

            // A single key becomes a ->> text lookup on the document column, for example
            // ->>'name'.
            descriptor = new FieldDescriptor
            {
                Key = qualifiedSelector,
                DataType = FieldDataType.String,
                SqlExpressionTemplate = "(\"{alias}\".\"" + ColumnNames.Document + "\"->>'" + EscapeLiteral(rowItemSelector) + "')",
                SqlCast = string.Empty
            };

            return SqlExpressionBuilder.Build(descriptor, alias);
        }

        /// <summary>
        /// Null, empty or whitespace selectors throw. A selector that already contains a dot is
        /// taken as qualified and only trimmed, so " a.b " becomes "a.b". Otherwise the main alias
        /// is prefixed, so "name" becomes "m.name".
        /// </summary>
        public static string Qualify(string selector, string mainAlias)
        {
            if (string.IsNullOrWhiteSpace(selector))
            {
                throw new UserFriendlyException("Selector is required.");
            }

            if (selector.Contains('.'))
            {
                return selector.Trim();
            }

            return mainAlias + "." + selector.Trim();
        }

        /// <summary>
        /// Splits at the first dot only, so "m.a.b" gives ("m", "a.b"). A missing dot, a leading
        /// dot or a trailing dot throws.
        /// </summary>
        public static (string Alias, string Name) SplitSelector(string qualifiedSelector)
        {
            var dotIndex = qualifiedSelector.IndexOf('.');
            if (dotIndex <= 0 || dotIndex == qualifiedSelector.Length - 1)
            {
                throw new UserFriendlyException("Invalid selector: " + qualifiedSelector);
            }

            return (
                qualifiedSelector.Substring(0, dotIndex),
                qualifiedSelector.Substring(dotIndex + 1));
        }

        /// <summary>
        /// Returns the last non-empty segment after the alias, so "m.addr.city" projects as "city".
        /// </summary>
        public static string GetProjectionAlias(string selector)
        {
            var (_, rowItemSelector) = SplitSelector(selector);
            var segments = rowItemSelector.Split('.', StringSplitOptions.RemoveEmptyEntries);
            return segments[^1];
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a SQL string literal.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles double quotes so the value can sit inside a quoted SQL identifier.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value.Replace("\"", "\"\"");
        }

    }
}
