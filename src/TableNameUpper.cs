/*
 * Holds uppercase column-name strings as internal constants for this assembly. Each value is its
 * member name, minus the _Upper suffix, in capitals.
 */
using Abp.Dependency;
using Bpm.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.Resource;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using static System.Net.Mime.MediaTypeNames;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// Being const, these values are copied into each use at compile time; being internal, only
    /// this assembly can use them.
    /// </summary>
    internal static class TableNameUpper
    {
        public const string Id_Upper = "ID";
        public const string TenantId_Upper = "TENANTID";
        public const string IsCommon_Upper = "ISCOMMON";
        public const string Name_Upper = "NAME";
        public const string Key_Upper = "KEY";
        public const string JsonDefinition_Upper = "JSONDEFINITION";
        /// <summary>
        /// Only exception to the naming pattern: the value is DOCUMENT, without the DynamicEntity_
        /// prefix the member name carries.
        /// </summary>
        public const string DynamicEntity_Document_Upper = "DOCUMENT";
        public const string DynamicEntityDefinitionId_Upper = "DYNAMICENTITYDEFINITIONID";
        /// <summary>
        /// From here on the names cover creation, deletion and modification times and the users
        /// behind them.
        /// </summary>
        public const string CreationTime_Upper = "CREATIONTIME";
        public const string IsDeleted_Upper = "ISDELETED";
        public const string CreatorUserId_Upper = "CREATORUSERID";
        public const string LastModifierUserId_Upper = "LASTMODIFIERUSERID";
        public const string LastModificationTime_Upper = "LASTMODIFICATIONTIME";
        public const string DeleterUserId_Upper = "DELETERUSERID";
        public const string DeletionTime_Upper = "DELETIONTIME";
    }
}
