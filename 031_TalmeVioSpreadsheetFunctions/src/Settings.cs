/*
 * Global query settings. They hold defaults and are overridden once from appSettings when the
 * class is first used.
 */
using System.Configuration;

namespace TalmeVio.SpreadsheetFunctions
{
    public static class Settings
    {
        public static int TwoPassQueryMaxTupleCount = 10000;
        public static bool WithMembersOnWhere = false;

        /// <summary>
        /// Runs once, before first use. A missing or empty key keeps the default. A value that
        /// int.Parse or bool.Parse rejects throws, which surfaces as a TypeInitializationException.
        /// </summary>
        static Settings()
        {
            string maxTupleCountSetting = System.Configuration.ConfigurationManager.AppSettings["TwoPassQueryMaxTupleCount"];
            string withMembersOnWhereSetting = System.Configuration.ConfigurationManager.AppSettings["WithMembersOnWhere"];
            if (!string.IsNullOrEmpty(maxTupleCountSetting))
            {
                TwoPassQueryMaxTupleCount = int.Parse(maxTupleCountSetting);
            }
            if (!string.IsNullOrEmpty(withMembersOnWhereSetting))
            {
                // bool.Parse accepts "true" or "false" in any letter case, with surrounding
                // spaces.
                WithMembersOnWhere = bool.Parse(withMembersOnWhereSetting);
            }
        }
    }
}
