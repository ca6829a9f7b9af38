namespace TalmeVio.Model
{
    /// <summary>
    /// A sort key made of a cell index and a sorting direction.
    /// </summary>
    public class RangeSortKey
	{
		/// <summary>
		/// Parameterless constructor left public, for example for serializers that need one.
		/// </summary>
		public RangeSortKey() {}

		public RangeSortKey(int idx, SortingDirection dir)
		{
			CellIndex = idx;
			Direction = dir;
		}

		public int CellIndex { get; set; }
		public SortingDirection Direction { get; set; }
	}
}
