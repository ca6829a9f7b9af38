/*
 * Shows only the report's excluded tuples whose dimensionality matches one axis's dimensions in
 * order, and adds to or removes from that subset alone. Tuples belonging to other axes stay in the
 * shared collection untouched. Editing dimensionality and reordering are switched off.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using Tuple = TalmeVio.Data.ReportDefinition.Tuple;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// Edits the report's excluded tuples that belong to one axis: those whose dimensionality is
	/// the axis's dimensions.
	/// </summary>
	public class ExcludedTuplesControl : TupleCollectionControl
	{
		private TupleCollection _excluded;
		private string[] _dimensionality;

		public void InitExcludedTuples(WorkbookSet oWorkbookSet, Report oReport, Axes axisId)
		{
			_excluded = oReport.ExcludedTuples;
			// The axis's dimension unique names, in axis order; IsOnAxis compares against this
			// order exactly.
			_dimensionality = oReport.Axes[axisId].Dimensions.Select(d => d.UniqueName).ToArray();

			Init(oWorkbookSet, oReport);
		}

		private bool IsOnAxis(Tuple tuple)
		{
			// A tuple with null Dimensionality never belongs to any axis.
			return tuple.Dimensionality != null && tuple.Dimensionality.SequenceEqual(_dimensionality);
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public override bool AllowEditingDimensionality
		{
			get { return false; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public override bool AllowReordering
		{
			get { return false; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public override IEnumerable<Tuple> Tuples
		{
			get { return _excluded.Where(IsOnAxis); }
		}

		public override void AddNewTuple()
		{
			// Clones the array so the new tuple does not share the control's field.
			_excluded.Add(new Tuple { Dimensionality = (string[])_dimensionality.Clone() });
		}

		public override void RemoveAllTuples(System.Predicate<Tuple> predicate)
		{
			// Walks backwards so each RemoveAt leaves the indices still to visit unchanged.
			for (int i = _excluded.Count - 1; i >= 0; i--)
			{
				if (IsOnAxis(_excluded[i]) && predicate(_excluded[i]))
				{
					_excluded.RemoveAt(i);
				}
			}
		}

		public override string[] GetDimensionality(Tuple tuple)
		{
			// Returns the same axis array for every tuple, whatever the tuple holds.
			return _dimensionality;
		}
	}
}
