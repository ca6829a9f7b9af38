/*
 * Edits one client calculated member of a grid together with what it is attached to. The
 * constructor resolves the calculation's linked member names into a member slice keyed by
 * hierarchy, sends names that fail to resolve as cube members to a list of the report's other
 * calculated members, and turns linked dimension names into dimensions. SetLinkedMembers writes
 * the slice selections and the attached calculation names back into the calculation. InsertAt
 * converts between a one-based insert position and the stored LinkedPosition and InsertBefore
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels.Calculations
{
	public class GridCalculationViewModel : SerialisableObjectViewModelBase
	{
		public override string HelpUrl => "https://help.example/grid-calculations";

		public GridCalculationViewModel(ClientCalculatedMember calc, Grid grid)
		{
			EditingObject = calc;

			Grid = grid;

			AttachedToCalcs = new List<ILinkedMember>();
			AttachedToDimensions = new List<Dimension>();
			// Grid must be set and both lists created before this call, because the lookups go
			// through the report connection and the results are added to those lists.
			GetLinkedMembers();
		}

		public ClientCalculatedMember Calculation => EditingObject as ClientCalculatedMember;

		public Grid Grid { get; private set; }

		public int InsertAt
		{
			get
			{
				// InsertBefore with position 0 reads as 1, and any position p stored as "after"
				// reads as p + 2. For example, InsertBefore false with LinkedPosition 3 reads as
				// 5.
				return (Calculation.LinkedPosition + (Calculation.InsertBefore ? 1 : 2));
			}
			set
			{
				if (Calculation.LinkedMemberType == LinkedMemberType.Member)
				{
					// For member links the setter reverses the getter: 1 becomes "before, position
					// 0", and any other value v becomes "after, position v - 2", so setting 5
					// stores 3 and reads back as 5. For other link types only the position is
					// reset, and InsertBefore keeps its value.
					if (value == 1)
					{
						Calculation.InsertBefore = true;
						Calculation.LinkedPosition = 0;
					}
					else
					{
						Calculation.InsertBefore = false;
						Calculation.LinkedPosition = value - 2;
					}
				}
				else
				{
					Calculation.LinkedPosition = 0;
				}
			}
		}
		public List<ILinkedMember> AttachedToCalcs { get; private set; }

		public CubeSliceViewModel AttachedToSlice { get; private set; }

		public List<Dimension> AttachedToDimensions { get; private set; }

		private void GetLinkedMembers()
		{
			var dictMembers = new Dictionary<string, string>();
			foreach (var unbaseMemberUName in Calculation.LinkedMembers)
			{
				try
				{
					DataEngine.InitMember(Grid.Report.Connection, unbaseMemberUName);
					string hierarchy = DataEngine.GetMemberProp(Grid.Report.Connection, unbaseMemberUName, "HIERARCHY_UNIQUE_NAME");
					// Entries are keyed by hierarchy. A second name from a hierarchy already seen
					// makes Add throw ArgumentException, and that name then goes through the
					// calculation lookup below.
					dictMembers.Add(hierarchy, unbaseMemberUName);
				}
				catch (Exception e) when (e is TalmeVio.Data.Access.MetadataException || e is ArgumentException)
				{
					// Names that don't resolve as cube members are matched by unique name against
					// the report's calculated members, and names that match nothing are dropped.
					var calc = Grid.Report.ClientCalculatedMembers.FirstOrDefault(c => c.UniqueName == unbaseMemberUName);
					if (calc != null)
					{
						AttachedToCalcs.Add((ILinkedMember)calc);
					}
				}
			}

			AttachedToSlice = new CubeSliceViewModel(_ctx, Grid.Report.Connection, dictMembers, null, null, null, null, null, null, null, true, false);

			AttachedToDimensions.Clear();
			foreach (var dimUName in Calculation.LinkedDimensions)
			{
				// Empty dimension names are skipped.
				if (!string.IsNullOrEmpty(dimUName))
				{
					var dimension = DataEngine.InitDimension(Grid.Report.Connection, dimUName);
					AttachedToDimensions.Add(dimension);
				}
			}
		}

		public void SetLinkedMembers()
		{
			// Rebuilds the list from scratch: first the slice members with a selected name, then
			// the unique names of the attached calculations.
			Calculation.LinkedMembers.Clear();
			Calculation.LinkedMembers.AddRange(AttachedToSlice.Where(slice => !string.IsNullOrEmpty(slice.MemberPicker.SelectedUniqueName)).Select(slice => slice.MemberPicker.SelectedUniqueName));
			Calculation.LinkedMembers.AddRange(AttachedToCalcs.Select(calc => calc.UniqueName));
		}
	}
}
