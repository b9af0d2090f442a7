namespace Bpm.DynamicQL.Utils
{
    /// <summary>
    /// The PostgreSQL types a join key may be cast to ("field type"); read by reflection.
    /// </summary>
    public static class JsonbTypes
    {
        public const string Numeric = "numeric";
        public const string Bigint = "bigint";
        public const string Integer = "integer";
        public const string Int = "int";
        public const string Text = "text";
        public const string Boolean = "boolean";
        public const string Date = "date";
        public const string Timestamp = "timestamp";
        public const string Uuid = "uuid";
    }
}
