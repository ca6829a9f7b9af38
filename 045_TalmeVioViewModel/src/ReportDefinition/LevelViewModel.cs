/*
 * Builds a level list item from a level property dictionary. A missing key throws
 * KeyNotFoundException, and a non-integer LEVEL_NUMBER throws FormatException from int.Parse.
 */
namespace TalmeVio.ViewModel.ReportDefinition
{
    using System.Collections.Generic;
using TalmeVio.Model;

	public class LevelViewModel : ListItemViewModelBase
	{
		public LevelViewModel(ApplicationContext ctx, Dictionary<string, string> levelprops) : base(ctx, levelprops["LEVEL_UNIQUE_NAME"], levelprops["LEVEL_CAPTION"])
		{
			LevelNumber = int.Parse(levelprops["LEVEL_NUMBER"]);
		}

		public int LevelNumber
		{
			get;
			private set;
		}
	}
}
