/*
 * Builds bracketed unique names by appending ".[part]" to a parent unique name. It also holds the
 * fixed captions, names and level numbers for the measures dimension and for the all level and all
 * member. For example, GetMembersLevelUniqueName("[Region]") gives "[Region].[Members]".
 */
namespace TalmeVio.Data.PivotDefinition
{
	public static class Metadata
	{
		public const string MeasuresDimensionCaption 	= "Measures";
		public const string MeasuresDimensionUniqueName = "[Measures]";
		public const string MeasuresHierarchyCaption 	= "Measures";
		public const string MeasuresHierarchyUniqueName = "[Measures]";
		public const string MeasuresLevelCaption		= "Measures Level";
		public const string MeasuresLevelUniqueName		= MeasuresHierarchyUniqueName + ".[MeasuresLevel]";

        /// <summary>
        /// The all level is number 0 and the member level below it is number 1.
        /// </summary>
        public const int MemberLevelNumber  = 1;
        public const int AllLevelNumber     = 0;
        public const string AllLevelCaption = "All Level";
        public const string AllMemberCaption = "All";

        public static string GetMembersLevelUniqueName(string hierUn)
        {
            return hierUn + ".[Members]";
        }
        public static string GetMemberUniqueName(string lvlUn, string member)
        {
            // For example, level "[Region].[Members]" and member "North" give
            // "[Region].[Members].[North]".
            return lvlUn + ".[" + member + "]";
        }
        public static string GetMeasuresMemberUniqueName(string member)
        {
            // Passes the hierarchy name, not a level name, so a measure member is
            // "[Measures].[Sales]" with no level part.
            return GetMemberUniqueName(MeasuresHierarchyUniqueName, member);
        }

        public static string GetAllLevelUniqueName(string hierUn)
        {
            // For example, "[Region]" gives "[Region].[All Level]".
            return hierUn + ".[" + AllLevelCaption + "]";
        }

		public static string GetAllMemberUniqueName(string hierUn)
		{
			// For example, "[Region]" gives "[Region].[All]".
			return hierUn + ".[" + AllMemberCaption + "]";
		}
	}
}
