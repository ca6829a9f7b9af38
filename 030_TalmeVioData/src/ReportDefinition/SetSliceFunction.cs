/*
 * Base for set functions that carry a "slice" dimension collection parented to the function
 * itself.
 */
namespace TalmeVio.Data.ReportDefinition
{
	public abstract class SetSliceFunction : SetFunction
	{
		public DimensionCollection Slice
		{
			get;
			private set;
		}

		public SetSliceFunction()
		{
			Slice = new DimensionCollection("slice");
			Slice.Parent = this;
		}
	}
}
