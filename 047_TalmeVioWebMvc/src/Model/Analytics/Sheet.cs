/*
 * Analytics sheet whose constructor starts it with an empty DimensionSlicerCollection.
 */
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model.Analytics
{
	public class Sheet : TalmeVio.Model.Analytics.Sheet
	{
		#region Constructor
		public Sheet()
		{
			Slicers = new DimensionSlicerCollection();
		}

		#endregion

	}
}
