/*
 * Maps column names to the exact casing of the database columns so they can be quoted in SQL.
 * ColumnNames picks a mapping by table name. The user and organization-unit mappings accept only
 * the columns they list and throw for anything else. A fixed set of names is re-cased for the
 * default mapping, and other names pass through unchanged. The remaining tables only get their
 * first letter upper-cased. Matching is case-insensitive because each input is upper-cased before
 * the switch.
 */
using Abp.UI;

namespace Bpm.DynamicQL.Common
{
    internal static class NormalizeHelper
    {
        internal static string ColumnNames(string column, string tableName)
        {
            // The table name is matched exactly and case-sensitively: "abpusers" falls to the
            // default mapping, not the user one.
            return tableName switch
            {
                "AbpUsers" => NormalizeUserColumnNames(column),
                "AbpOrganizationUnits" => NormalizeOrganizationUnitColumnNames(column),
                "WorkflowTasks" => NormalizeStaticTableColumnNames(column),
                "processTask" => NormalizeStaticTableColumnNames(column),
                "processApp" => NormalizeStaticTableColumnNames(column),
                _ => NormalizeDefaultColumnNames(column)
            };
        }

        private static string NormalizeUserColumnNames(string column)
        {
            var upperColumn = column.ToUpper();
            // Example: "emailaddress" becomes "EMAILADDRESS", which maps to "EmailAddress".
            // "nickname" matches no arm, so a UserFriendlyException is thrown.
            var normalizedColumn = upperColumn switch
            {
                "ID" => "Id",
                "NAME" => "Name",
                "PROFILEPICTUREID" => "ProfilePictureId",
                "TITLE" => "Title",
                "CREATIONTIME" => "CreationTime",
                "CREATORUSERID" => "CreatorUserId",
                "LASTMODIFICATIONTIME" => "LastModificationTime",
                "LASTMODIFIERUSERID" => "LastModifierUserId",
                "ISDELETED" => "IsDeleted",
                "DELETERUSERID" => "DeleterUserId",
                "DELETIONTIME" => "DeletionTime",
                "USERNAME" => "UserName",
                "TENANTID" => "TenantId",
                "EMAILADDRESS" => "EmailAddress",
                "SURNAME" => "Surname",
                "PHONENUMBER" => "PhoneNumber",
                "ISEMAILCONFIRMED" => "IsEmailConfirmed",
                "ISACTIVE" => "IsActive",
                _ => throw new UserFriendlyException(column + " doesn't exists in user")
            };
            return normalizedColumn;
        }

        private static string NormalizeOrganizationUnitColumnNames(string column)
        {
            var upperColumn = column.ToUpper();
            // Any column outside this list throws, so callers building descriptors for this table
            // must only pass listed columns.
            var normalizedColumn = upperColumn switch
            {
                "ID" => "Id",
                "TENANTID" => "TenantId",
                "PARENTID" => "ParentId",
                "CODE" => "Code",
                "DISPLAYNAME" => "DisplayName",
                "CREATIONTIME" => "CreationTime",
                "CREATORUSERID" => "CreatorUserId",
                "LASTMODIFICATIONTIME" => "LastModificationTime",
                "LASTMODIFIERUSERID" => "LastModifierUserId",
                "DELETERUSERID" => "DeleterUserId",
                "DELETIONTIME" => "DeletionTime",
                "ISDELETED" => "IsDeleted",
                _ => throw new UserFriendlyException(column + " doesn't exists in Organization Unit")
            };
            return normalizedColumn;
        }

        internal static string NormalizeDefaultColumnNames(string column)
        {
            var upperColumn = column.ToUpper();
            // Unlike the user and organization-unit mappings, unknown names never throw. For
            // example "amount" becomes "AMOUNT", misses every arm and is returned as the original
            // "amount".
            var normalizedColumn = upperColumn switch
            {
                "ID" => "Id",
                "TENANTID" => "TenantId",
                "CREATORUSERID" => "CreatorUserId",
                "CREATIONTIME" => "CreationTime",
                "LASTMODIFIERUSERID" => "LastModifierUserId",
                "LASTMODIFICATIONTIME" => "LastModificationTime",
                "DELETERUSERID" => "DeleterUserId",
                "DELETIONTIME" => "DeletionTime",
                "ISDELETED" => "IsDeleted",
                _ => column,
            };
            return normalizedColumn;

        }

        private static string NormalizeStaticTableColumnNames(string column)
        {
            // Example: "taskName" becomes "TaskName". The column must be non-empty, since
            // column[0] on "" throws IndexOutOfRangeException.
            return char.ToUpperInvariant(column[0]) + column[1..];
        }
    }
}
