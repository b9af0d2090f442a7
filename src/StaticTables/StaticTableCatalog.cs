/*
 * Describes six fixed database tables as column metadata: three entity tables and three link
 * tables. Tables can be looked up by plural alias or by table name. Every definition is built once
 * in static initializers from small factory methods. The table-name index is derived from the
 * alias index, so the order of the two fields matters. Lookups trim their input and ignore case,
 * and blank input simply misses. BuildJsonBuildObject turns a table's columns into a PostgreSQL
 * jsonb_build_object expression that maps each JSON name to a quoted column on a caller-given
 * alias.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Bpm.DynamicQL.Fields;

namespace Bpm.DynamicQL.StaticTables
{
    /// <summary>
    /// Describes one column: its database name, the key it gets in built JSON, and its data type.
    /// The two flags are read only when a link table derives its display and searchable lists;
    /// entity tables write those lists out by hand.
    /// </summary>
    public sealed class StaticTableColumnDefinition
    {
        public required string ColumnName { get; init; }

        public required string JsonName { get; init; }

        public required FieldDataType DataType { get; init; }

        public bool Searchable { get; init; }

        public bool Display { get; init; }
    }

    /// <summary>
    /// Metadata for one table. HasTenantColumn and HasSoftDelete default to true, and no definition
    /// in this catalog overrides them. Every definition here sets SupportsInsert and SupportsUpdate
    /// to false.
    /// </summary>
    public sealed class StaticTableDefinition
    {
        public required string Alias { get; init; }

        public required string SingularAlias { get; init; }

        public required string TableName { get; init; }

        public required string PrimaryKey { get; init; }

        public bool HasTenantColumn { get; init; } = true;

        public bool HasSoftDelete { get; init; } = true;

        public bool SupportsInsert { get; init; }

        public bool SupportsUpdate { get; init; }

        public required IReadOnlyList<string> DisplayColumns { get; init; }

        public required IReadOnlyList<string> SearchableColumns { get; init; }

        /// <summary>
        /// Keyed by ColumnName, ignoring case.
        /// </summary>
        public required IReadOnlyDictionary<string, StaticTableColumnDefinition> Columns { get; init; }
    }

    public static class StaticTableCatalog
    {
        /// <summary>
        /// Keyed by Alias, ignoring case. If two definitions share an alias in any casing,
        /// ToDictionary throws during type initialization, and then every member of the class fails
        /// on access.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, StaticTableDefinition> DefinitionsByAlias =
            new ReadOnlyDictionary<string, StaticTableDefinition>(
                new[]
                {
                    CreateUsersDefinition(),
                    CreateRolesDefinition(),
                    CreateOrganizationUnitsDefinition(),
                    CreateRelationshipDefinition(
                        alias: "userRoles",
                        singularAlias: "userRole",
                        tableName: "AbpUserRoles",
                        columns: new[]
                        {
                            Column("Id", "id", FieldDataType.Int),
                            Column("TenantId", "tenantId", FieldDataType.Int),
                            Column("UserId", "userId", FieldDataType.Int),
                            Column("RoleId", "roleId", FieldDataType.Int)
                        }),
                    CreateRelationshipDefinition(
                        alias: "userOrganizationUnits",
                        singularAlias: "userOrganizationUnit",
                        tableName: "AbpUserOrganizationUnits",
                        columns: new[]
                        {
                            Column("Id", "id", FieldDataType.Int),
                            Column("TenantId", "tenantId", FieldDataType.Int),
                            Column("UserId", "userId", FieldDataType.Int),
                            Column("OrganizationUnitId", "organizationUnitId", FieldDataType.Int)
                        }),
                    CreateRelationshipDefinition(
                        alias: "organizationUnitRoles",
                        singularAlias: "organizationUnitRole",
                        tableName: "AbpOrganizationUnitRoles",
                        columns: new[]
                        {
                            Column("Id", "id", FieldDataType.Int),
                            Column("TenantId", "tenantId", FieldDataType.Int),
                            Column("RoleId", "roleId", FieldDataType.Int),
                            Column("OrganizationUnitId", "organizationUnitId", FieldDataType.Int)
                        })
                }.ToDictionary(x => x.Alias, x => x, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Must stay below DefinitionsByAlias, because static field initializers run in textual
        /// order and an earlier read would find null. Duplicate table names throw in the same way
        /// as duplicate aliases.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, StaticTableDefinition> DefinitionsByTableName =
            new ReadOnlyDictionary<string, StaticTableDefinition>(
                DefinitionsByAlias.Values.ToDictionary(x => x.TableName, x => x, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Builds a fresh sorted list on each call. The order is organizationUnitRoles,
        /// organizationUnits, roles, userOrganizationUnits, userRoles, users, because the
        /// comparison ignores case and 'r' sorts before 's'.
        /// </summary>
        public static IReadOnlyCollection<StaticTableDefinition> GetAll()
        {
            return DefinitionsByAlias.Values.OrderBy(x => x.Alias, StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();
        }

        public static bool TryGetByAlias(string alias, out StaticTableDefinition definition)
        {
            // Null, empty or whitespace input returns false with a null definition rather than
            // passing a null key to the dictionary, which would throw.
            if (string.IsNullOrWhiteSpace(alias))
            {
                definition = null;
                return false;
            }

            // Trims, then matches ignoring case, so " USERS " finds the users definition.
            return DefinitionsByAlias.TryGetValue(alias.Trim(), out definition);
        }

        public static bool TryGetByTableName(string tableName, out StaticTableDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                definition = null;
                return false;
            }

            // The same trimming and case rules apply, so " abpusers" finds the users table.
            return DefinitionsByTableName.TryGetValue(tableName.Trim(), out definition);
        }

        public static string NormalizeAlias(string alias)
        {
            // Maps a plural alias to its singular form, so "Roles" gives "role". Unknown or blank
            // input comes back unchanged and untrimmed. A singular alias such as "role" is not a
            // key, so it also passes through unchanged.
            return TryGetByAlias(alias, out var definition) ? definition.SingularAlias : alias;
        }

        public static string BuildJsonBuildObject(string tableName, string alias, bool wrapWithRootKey)
        {
            // An unknown or blank table name yields an empty string instead of an exception.
            if (!TryGetByTableName(tableName, out var definition))
            {
                return string.Empty;
            }

            // Each column becomes a key/value pair in the dictionary's enumeration order. For
            // example, AbpUserRoles with alias ur gives
            // 'id',"ur"."Id",'tenantId',"ur"."TenantId",'userId',"ur"."UserId",'roleId',"ur"."RoleId".
            var pairs = string.Join(
                ",",
                definition.Columns.Values.Select(x => $"'{x.JsonName}',\"{alias}\".\"{x.ColumnName}\""));

            var objectExpression = $"jsonb_build_object({pairs})";

            // When wrapped, the result is a nested object keyed by the alias:
            // jsonb_build_object('ur', jsonb_build_object(...)). Otherwise it is a fragment with a
            // leading space, 'ur', jsonb_build_object(...), for splicing into an enclosing
            // argument list.
            return wrapWithRootKey
                ? $"jsonb_build_object('{alias}', {objectExpression})"
                : $" '{alias}', {objectExpression}";
        }

        /// <summary>
        /// The users table. The display and searchable lists below are written out and are not read
        /// from the column flags, so Id and CreationTime carry display flags without appearing in
        /// DisplayColumns.
        /// </summary>
        private static StaticTableDefinition CreateUsersDefinition()
        {
            var columns = ToDictionary(new[]
            {
                Column("Id", "id", FieldDataType.Int, display: true),
                Column("TenantId", "tenantId", FieldDataType.Int),
                Column("UserName", "userName", FieldDataType.String, searchable: true, display: true),
                Column("Name", "name", FieldDataType.String, searchable: true, display: true),
                Column("Surname", "surname", FieldDataType.String, searchable: true, display: true),
                Column("EmailAddress", "emailAddress", FieldDataType.String, searchable: true, display: true),
                Column("ProfilePictureId", "profilePictureId", FieldDataType.Uuid),
                Column("PhoneNumber", "phoneNumber", FieldDataType.String, searchable: true),
                Column("CreationTime", "creationTime", FieldDataType.DateTime, display: true),
                Column("LastModificationTime", "lastModificationTime", FieldDataType.DateTime),
                Column("IsDeleted", "isDeleted", FieldDataType.Bool)
            });

            // PrimaryKey names a database column, not a JSON name.
            return new StaticTableDefinition
            {
                Alias = "users",
                SingularAlias = "user",
                TableName = "AbpUsers",
                PrimaryKey = "Id",
                SupportsInsert = false,
                SupportsUpdate = false,
                DisplayColumns = new[] { "UserName", "Name", "Surname", "EmailAddress" },
                SearchableColumns = new[] { "UserName", "Name", "Surname", "EmailAddress", "PhoneNumber" },
                Columns = columns
            };
        }

        /// <summary>
        /// The roles table. Name and DisplayName are the only columns that are both searchable and
        /// displayed.
        /// </summary>
        private static StaticTableDefinition CreateRolesDefinition()
        {
            var columns = ToDictionary(new[]
            {
                Column("Id", "id", FieldDataType.Int, display: true),
                Column("TenantId", "tenantId", FieldDataType.Int),
                Column("Name", "name", FieldDataType.String, searchable: true, display: true),
                Column("DisplayName", "displayName", FieldDataType.String, searchable: true, display: true),
                Column("IsStatic", "isStatic", FieldDataType.Bool),
                Column("IsDefault", "isDefault", FieldDataType.Bool),
                Column("CreationTime", "creationTime", FieldDataType.DateTime),
                Column("LastModificationTime", "lastModificationTime", FieldDataType.DateTime),
                Column("IsDeleted", "isDeleted", FieldDataType.Bool)
            });

            return new StaticTableDefinition
            {
                Alias = "roles",
                SingularAlias = "role",
                TableName = "AbpRoles",
                PrimaryKey = "Id",
                SupportsInsert = false,
                SupportsUpdate = false,
                DisplayColumns = new[] { "Name", "DisplayName" },
                SearchableColumns = new[] { "Name", "DisplayName" },
                Columns = columns
            };
        }

        /// <summary>
        /// The organization units table. ParentId is a plain integer column here, and the catalog
        /// builds no relation for it.
        /// </summary>
        private static StaticTableDefinition CreateOrganizationUnitsDefinition()
        {
            var columns = ToDictionary(new[]
            {
                Column("Id", "id", FieldDataType.Int, display: true),
                Column("TenantId", "tenantId", FieldDataType.Int),
                Column("ParentId", "parentId", FieldDataType.Int),
                Column("DisplayName", "displayName", FieldDataType.String, searchable: true, display: true),
                Column("Code", "code", FieldDataType.String, searchable: true, display: true),
                Column("CreationTime", "creationTime", FieldDataType.DateTime),
                Column("LastModificationTime", "lastModificationTime", FieldDataType.DateTime),
                Column("IsDeleted", "isDeleted", FieldDataType.Bool)
            });

            // The display and search lists are identical, both DisplayName then Code, matching the
            // flagged columns.
            return new StaticTableDefinition
            {
                Alias = "organizationUnits",
                SingularAlias = "organizationUnit",
                TableName = "AbpOrganizationUnits",
                PrimaryKey = "Id",
                SupportsInsert = false,
                SupportsUpdate = false,
                DisplayColumns = new[] { "DisplayName", "Code" },
                SearchableColumns = new[] { "DisplayName", "Code" },
                Columns = columns
            };
        }

        /// <summary>
        /// Builds a link table definition whose display and searchable lists are derived from the
        /// column flags. The link columns passed above set neither flag, so both lists come out
        /// empty.
        /// </summary>
        private static StaticTableDefinition CreateRelationshipDefinition(
            string alias,
            string singularAlias,
            string tableName,
            IReadOnlyList<StaticTableColumnDefinition> columns)
        {
            return new StaticTableDefinition
            {
                Alias = alias,
                SingularAlias = singularAlias,
                TableName = tableName,
                PrimaryKey = "Id",
                SupportsInsert = false,
                SupportsUpdate = false,
                DisplayColumns = columns.Where(x => x.Display).Select(x => x.ColumnName).ToList().AsReadOnly(),
                SearchableColumns = columns.Where(x => x.Searchable).Select(x => x.ColumnName).ToList().AsReadOnly(),
                Columns = ToDictionary(columns)
            };
        }

        /// <summary>
        /// Indexes columns by ColumnName, ignoring case. Duplicate names throw, and during static
        /// initialization that breaks the whole catalog.
        /// </summary>
        private static IReadOnlyDictionary<string, StaticTableColumnDefinition> ToDictionary(
            IReadOnlyList<StaticTableColumnDefinition> columns)
        {
            return new ReadOnlyDictionary<string, StaticTableColumnDefinition>(
                columns.ToDictionary(x => x.ColumnName, x => x, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both flags default to false, so a bare call gives a column that is neither searchable
        /// nor displayed.
        /// </summary>
        private static StaticTableColumnDefinition Column(
            string columnName,
            string jsonName,
            FieldDataType dataType,
            bool searchable = false,
            bool display = false)
        {
            return new StaticTableColumnDefinition
            {
                ColumnName = columnName,
                JsonName = jsonName,
                DataType = dataType,
                Searchable = searchable,
                Display = display
            };
        }
    }
}
