using System.Collections.Generic;

namespace Bpm.DynamicQL.Common
{
    public class StaticColumns
    {
        /// <summary>
        /// The jsonb column that holds a dynamic record's fields.
        /// </summary>
        public const string JsonbFieldName = "Document";

        /// <summary>
        /// Standard audit column names, in the stored spelling.
        /// </summary>
        public static readonly List<string> ResourceTableColumns =
        [
            "Id",
            "CreatorUserId",
            "LastModifierUserId",
            "DeleterUserId",
            "CreationTime",
            "LastModificationTime",
            "DeletionTime"
        ];

    }

}
