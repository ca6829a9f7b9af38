/*
 * Fills existing Sorting and Search objects from a dynamic JSON definition, resetting the fields
 * that the chosen sort type or search text shape leaves unused.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.VueControllers.SetFunctions
{
	public partial class SetFunctionVueController : VueController
	{
		private void SetSort(Sorting sort, Dictionary<string, string> query, dynamic def)
		{
			sort.Direction = GetRangeVariableFromJson<IVariable<SortingDirection>>(def.direction);
			sort.PreserveHierarchy = ( bool )def.preserveHierarchy;
			// Slice and property are cleared first so an earlier sort leaves nothing behind; sort
			// types other than Value or Property end with both empty.
			sort.Slice.Clear();
			sort.Property = null;
			sort.Type = Enum.ParseEnum<SortingType>( ( string )def.sortType );
			switch (sort.Type)
			{
				case SortingType.Value:
					SetSlice( sort.Slice, query, def.measure, def.slice );
					break;
				case SortingType.Property:
					sort.Property = GetRangeVariableFromJson<IVariable<string>>( def.property );
					break;
			}
		}

		private void SetSearch(Search search, Dictionary<string, string> query, dynamic def)
		{
			search.Property = ( string )def.property;
			search.CaseSensitivity = Enum.ParseEnum<CaseSensitivities>( ( string )def.caseSensitivity );
			search.SearchStringType = Enum.ParseEnum<SearchStringTypes>( ( string )def.searchType );

			IVariable<string> text = GetRangeVariableFromJson<IVariable<string>>( def.text );
			// Only a valid range with two or more entries fills Texts; a single value, a one-entry
			// range or a failed range goes to Text, and the other field is nulled.
			if (text is IRangeVariable range && range.RangeIsOK && range.Range.Count > 1)
			{
				search.Text = null;
				search.Texts = new StringRangeVariableArray( range.Range );
			}
			else
			{
				search.Text = text;
				search.Texts = null;
			}
		}
	}
}
