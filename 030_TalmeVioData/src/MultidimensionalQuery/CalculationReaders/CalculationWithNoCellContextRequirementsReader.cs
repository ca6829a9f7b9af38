/*
 * A requirements reader with empty dimensionality, so ExecuteCell and the MDX resolver see no axis
 * hierarchies, and only filter and additional-filter members are recorded.
 */
using System;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationReaders
{
	internal class CalculationWithNoCellContextRequirementsReader<TMember, TKey> : CalculationRequirementsReader<TMember, TKey>
		where TMember: IMember<TKey> where TKey: IEquatable<TKey>
	{
		internal CalculationWithNoCellContextRequirementsReader(ReportToTupleQueryConvertor<TMember, TKey> convertor, TMember[] filters) :
			base(convertor, filters)
		{
		}

		protected override string[][] GetDimensionality()
		{
			return Array.Empty<string[]>();
		}
	}
}
