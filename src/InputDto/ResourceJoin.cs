/*
 * Describes a join between a source and a target table and rewrites every part into a restricted
 * form after JSON deserialization. Normalize canonicalizes the key columns Sf and Tf and rejects a
 * missing Tid or Sid with a UserFriendlyException. It then reduces Tid and Sid to a cleaned name
 * plus an optional alias, and maps Type and On to fixed SQL join keywords and comparison
 * operators. OnDeserialized runs Normalize first, then normalizes Query when that object
 * implements IShouldNormalize.
 */
using Abp.Collections.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.InputDto
{
    public class ResourceJoin : IShouldNormalize
    {
        public string Sid { get; set; }
        public string Tid { get; set; }
        public string Sf { get; set; }
        public string Tf { get; set; }
        public string Type { get; set; }
        public string On { get; set; }
        public ResourceQuery Query { get; set; }

        public void Normalize()
        {
            // Key columns are resolved before the Tid and Sid checks, so a null Sf or Tf never
            // fails and simply becomes "Id".
            Tf = NormalizeForeignKey(Tf);
            Sf = NormalizeForeignKey(Sf);

            // Only null is rejected here; a whitespace-only Tid or Sid passes and is returned
            // unchanged by SanitizeIdentifierWithOptionalAlias.
            if (Tid == null) throw new Abp.UI.UserFriendlyException("Please specify target in join query ex: tid:'targetTable targetAltName'");
            if (Sid == null) throw new Abp.UI.UserFriendlyException("Please specify source in join query ex: sid:'sourceTable sourceAltName'");
            Tid = SanitizeIdentifierWithOptionalAlias(Tid);
            Sid = SanitizeIdentifierWithOptionalAlias(Sid);
            Type = NormalizeJoinType(Type);
            On = NormalizeJoinOn(On);
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c)
        {
            Normalize();
            if (Query is IShouldNormalize normalize)
            {
                normalize.Normalize();
            }
        }

        private static string SanitizeIdentifierWithOptionalAlias(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;
            // Splits on runs of whitespace. "Orders  AS  o" gives [Orders, AS, o] and returns
            // "Orders o", while "Orders o x" returns "Orders o" and drops the third token.
            var parts = Regex.Split(value.Trim(), @"\s+").Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            if (parts.Length == 0) return string.Empty;

            if (parts.Length == 1)
            {
                return RemoveDisallowedChars(parts[0]);
            }

            if (parts.Length >= 3 && parts[1].Equals("as", StringComparison.OrdinalIgnoreCase))
            {
                var table = RemoveDisallowedChars(parts[0]);
                var alias = RemoveDisallowedChars(parts[2]);
                return string.IsNullOrEmpty(alias) ? table : table + " " + alias; // normalize to single space only
            }

            {
                // With two tokens the second is always taken as the alias, so "Orders as" returns
                // "Orders as". An alias that cleans to empty leaves only the table name.
                var table = RemoveDisallowedChars(parts[0]);
                var alias = RemoveDisallowedChars(parts[1]);
                return string.IsNullOrEmpty(alias) ? table : table + " " + alias; // normalize to single space only
            }
        }

        private static string RemoveDisallowedChars(string v) => Regex.Replace(v ?? string.Empty, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);

        private static string NormalizeForeignKey(string key)
        {
            // Matching ignores case through ToUpper. "id" and null give "Id", "creationtime" gives
            // "CreationTime", and any other name is only stripped of
            // CommonHelper.TextNumberDotUnderline_Regex matches.
            if (key == null || key.ToUpper().Equals("ID"))
            {
                return "Id";
            }
            var normalized = key.ToUpper();
            return normalized switch
            {
                "CREATORUSERID" => "CreatorUserId",
                "CREATIONTIME" => "CreationTime",
                "LASTMODIFIERUSERID" => "LastModifierUserId",
                "LASTMODIFICATIONTIME" => "LastModificationTime",
                "DELETERUSERID" => "DeleterUserId",
                "DELETIONTIME" => "DeletionTime",
                _ => RemoveDisallowedChars(key),
            };
        }
        private static string NormalizeJoinOn(string joinOn)
        {
            // Unknown or blank operators fall back to "=", so "like" becomes "="; "Greater" is
            // lowercased and becomes ">".
            if (string.IsNullOrWhiteSpace(joinOn)) return "=";
            var normalized = joinOn.Trim().ToLowerInvariant();
            return normalized switch
            {
                "=" => "=",
                "<>" or "!=" or "not equals" or "not equal" => "<>",
                ">" or "greater" => ">",
                ">=" or "greater or equals" or "greater or equal" => ">=",
                "<" or "less" => "<",
                "<=" or "less or equals" or "less or equal" => "<=",
                _ => "="
            };
        }
        private static string NormalizeJoinType(string joinType)
        {
            if (string.IsNullOrWhiteSpace(joinType)) return "INNER JOIN";
            var tokens = Regex.Split(joinType.Trim().ToLowerInvariant(), @"\s+");
            var hasJoin = false;
            var hasOuter = false;
            var baseType = "inner"; // default base type
            // Tokens are read left to right and the last base keyword wins. Unknown words are
            // ignored, so "cross join" yields "INNER JOIN" and "left right" yields "RIGHT JOIN".
            foreach (var t in tokens)
            {
                switch (t)
                {
                    case "join":
                        hasJoin = true; break;
                    case "outer":
                        hasOuter = true; break;
                    case "inner":
                        baseType = "inner"; break;
                    case "left":
                        baseType = "left"; break;
                    case "right":
                        baseType = "right"; break;
                    case "full":
                        baseType = "full"; break;
                }
            }
            // Normalize output representation
            var core = baseType.ToUpper(); // natural English uppercase: LEFT, RIGHT, FULL, INNER
            // OUTER is kept only for LEFT, RIGHT or FULL, and the result always ends in " JOIN".
            // So "left outer join" gives "LEFT OUTER JOIN", and "inner outer" gives "INNER JOIN".
            var outerPart = (hasOuter && baseType is "left" or "right" or "full") ? " OUTER" : string.Empty;
            var joinPart = " JOIN";
            return core + outerPart + joinPart;
        }
    }
}
