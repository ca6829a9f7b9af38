/*
 * Lists a grid's client calculated members, wrapping each one in a GridCalculationViewModel
 * through a synced collection. Delete and move change the underlying collection first and then
 * rebuild the whole wrapper list, so every earlier wrapper instance is replaced.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Calculations
{
	public class GridCalculationsViewModel : SerialisableObjectViewModelBase
	{
		public override string HelpUrl => "https://help.example/grid-calculations";

		public GridCalculationsViewModel(ClientCalculatedMemberCollection calcs, Grid grid)
		{
			EditingObject = calcs;

			Grid = grid;

			GetCalculations();
		}

		public ClientCalculatedMemberCollection Collection => EditingObject as ClientCalculatedMemberCollection;

		public SyncedObservableCollection<ClientCalculatedMember, GridCalculationViewModel> Calculations { get; private set; }

		public Grid Grid { get; private set; }

		private void GetCalculations()
		{
			Calculations = new SyncedObservableCollection<ClientCalculatedMember, GridCalculationViewModel>(
				Collection.Select(c => c as ClientCalculatedMember).ToList(),
				m => new GridCalculationViewModel(m, Grid),
				vm => vm.Calculation);
		}

		public void DeleteCalculation(ILinkedCalculation calc)
		{
			Collection.Remove(calc);
			GetCalculations();
		}

		public void MoveCalculation(int from, int to)
		{
			// The item is removed first and then inserted into the shorter list, and a target past
			// the last index appends it. For example, moving index 0 to 2 in [A,B,C] leaves [B,C]
			// after removal, and since 2 > 1 A is appended, giving [B,C,A].
			var tmp = Collection[from];
			Collection.RemoveAt(from);
			if (to > Collection.Count - 1)
			{
				Collection.Add(tmp);
			}
			else
			{
				Collection.Insert(to, tmp);
			}
			GetCalculations();
		}
	}
}
