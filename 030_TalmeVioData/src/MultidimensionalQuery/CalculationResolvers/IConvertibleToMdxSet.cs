namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	/// <summary>
	/// Marks the calculation values (members, tuples, sets) that MdxSet's constructor can turn
	/// into tuples.
	/// </summary>
	public interface IConvertibleToMdxSet
	{
	}
}
