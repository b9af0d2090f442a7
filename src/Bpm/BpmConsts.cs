/*
 * Names the "Bpm" localization source and the "Default" connection string.
 */
namespace Bpm
{
    public static class BpmConsts
    {
        public const string LocalizationSourceName = "Bpm";
        public const string ConnectionStringName = "Default";
    }
}
