/*
 * Builds an XL3DataSeriesLookup worksheet formula from a connection, a member set, a measure and
 * slice dimensions, and writes it into the destination cell. Serialise writes the outer call and,
 * when sparklines are requested, wraps it in a sparkline function. AppendMemberSetFormula writes
 * the nested member set call, and AppendSliceParameters adds one name/value pair per slice
 * dimension. All inputs are captured by the constructor and only read afterwards. Each Serialise
 * call rebuilds the text from scratch and overwrites the cell's formula.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.Formulae;

namespace TalmeVio.View
{
	public class DataSeriesFormulaSerialiser
	{
		private readonly DataEngine _dataEngine;
		private readonly Connection _connection;
		private readonly Range _destinationCell;
		private readonly string _memberSetHierarchy;
		private readonly IVariable<string> _measure;
		private readonly MemberSelection _memberSet;
		private readonly DimensionCollection _slice;
		private readonly bool _useSparklineFormula;
		private readonly bool _isWhiteLabel;
		private readonly string _whiteLabelType;

		public DataSeriesFormulaSerialiser(DataEngine dataEngine, Connection connection, Range destinationCell, IVariable<string> measure, string memberSetHierarchy, MemberSelection memberSet, DimensionCollection slice, bool UseSparklineFormula, bool isWhiteLabel, string whiteLabelType)
		{
			this._dataEngine = dataEngine;
			this._connection = connection;
			this._destinationCell = destinationCell;
			this._measure = measure;
			this._memberSetHierarchy = memberSetHierarchy;
			this._memberSet = memberSet;
			this._slice = slice;
			this._useSparklineFormula = UseSparklineFormula;
			this._isWhiteLabel = isWhiteLabel;
			this._whiteLabelType = whiteLabelType;
		}

		public void Serialise()
		{
			StringBuilder sbFormula = new StringBuilder();
			sbFormula.Append("=");
			// The sparkline function takes the lookup as its argument, so its name is written
			// before the lookup and its bracket is closed after it. TGKSparkLineM is chosen only
			// when white labelling is on and the type is exactly "TGK".
			if (_useSparklineFormula)
			{
				if (_isWhiteLabel && _whiteLabelType == "TGK")
				{
					sbFormula.Append("TGKSparkLineM(");
				}
				else
				{
					sbFormula.Append("XL3SparkLineM(");
				}
			}

			sbFormula.Append("XL3DataSeriesLookup(");

			sbFormula.Append(_connection.Id);
			sbFormula.Append(",");

			// The member set is a nested call and sits as the second argument, e.g.
			// =XL3DataSeriesLookup(7,XL3MemberSet(...),... for connection Id 7.
			AppendMemberSetFormula(sbFormula);

			sbFormula.Append(",");

			sbFormula.Append(_measure.GenerateArgumentForFormula());


			// Slice pairs follow the measure directly, because each pair begins with its own
			// comma.
			AppendSliceParameters(sbFormula);

			
			sbFormula.Append(")");

			// Closes the sparkline wrapper, and must come after the lookup's own closing bracket.
			if (_useSparklineFormula)
			{
				sbFormula.Append(")"); // Close sparkline formula
			}
			_destinationCell.Formula = sbFormula.ToString();
		}

		private void AppendSliceParameters(StringBuilder sbFormula)
		{
			foreach (Dimension dimension in _slice)
			{
				sbFormula.Append(",\"");
				sbFormula.Append(dimension.UniqueName);
				sbFormula.Append("\",");

				// Only a selection of type All supplies a value; without one, the pair ends after
				// the quoted name and its comma.
				var memSel = dimension.MemberSelections.FirstOrDefault(m => m.SelectionType == MemberSelectionType.All);
				if (memSel != null)
					sbFormula.Append(MemberLookupSerialiser.GetValueForFormula(_dataEngine, _connection, memSel.Item));
			}
		}

		#region Append Parameters

		private void AppendMemberSetFormula(StringBuilder sbFormula)
		{
			sbFormula.Append("XL3MemberSet(");
			sbFormula.Append(_connection.Id);
			sbFormula.Append(",\"");
			sbFormula.Append(_memberSetHierarchy);
			sbFormula.Append("\",");

			sbFormula.Append(MemberLookupSerialiser.GetValueForFormula(_dataEngine, _connection, _memberSet.Item));

			sbFormula.Append(",\"");
			// The selection type is written as its enum name in quotes, e.g. "Level".
			sbFormula.Append(_memberSet.SelectionType);
			sbFormula.Append("\"");

			switch (_memberSet.SelectionType)
			{
				// Levels are ordered by their numeric LEVEL_NUMBER, and Offset is used as a
				// zero-based index: with three levels and Offset 1, the second level's unique name
				// is written. An Offset past the last level writes an empty quoted string. Offset
				// must have a value here and in the lag/lead cases, or reading .Value throws.
				case MemberSelectionType.Level:
					var mhLevels = _dataEngine.GetHierLevels(_connection, _memberSetHierarchy).OrderBy(lvl => int.Parse(lvl["LEVEL_NUMBER"], CultureInfo.InvariantCulture)).ToList();

					sbFormula.Append(",\"");
					if (mhLevels.Count > _memberSet.Offset.Value)
						sbFormula.Append(mhLevels[_memberSet.Offset.Value]["LEVEL_UNIQUE_NAME"]);
					sbFormula.Append("\"");
					break;

				// Lag and lead selections add the offset as an unquoted number.
				case MemberSelectionType.LagMember:
				case MemberSelectionType.LeadMember:
					sbFormula.Append(",");
					sbFormula.Append(_memberSet.Offset.Value);
					break;
			}

			sbFormula.Append(")");
		}
		#endregion
	}
}
