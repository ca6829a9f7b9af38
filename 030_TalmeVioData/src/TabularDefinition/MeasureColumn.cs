namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// An item that represents measures along a nominated axis
	/// </summary>
	public abstract class MeasureColumn : Column
	{
		/// <summary>
		/// Parameterless so the XML readers can build it before filling its fields.
		/// </summary>
		internal MeasureColumn()
		{
		}

		/// <summary></summary>
		/// <param name="tableName"></param>
		/// <param name="columnName"></param>
		public MeasureColumn(string tableName, string columnName) : base(tableName, columnName)
		{
		}
	}
}
