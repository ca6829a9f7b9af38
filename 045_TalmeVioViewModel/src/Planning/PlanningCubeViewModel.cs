/*
 * Loads the nodes of the connection's measures hierarchy, named by a cube property, into Measures
 * for the user to choose from, and accepts the edit only when the chosen node is a measure.
 */
using System;
using System.Linq;
using System.Windows;

using TalmeVio.Extensions;
using TalmeVio.Collections;
using TalmeVio.View;
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Planning
{
	public class PlanningCubeViewModel : ViewModelBase
	{
		private Connection _conn;

		private ObservableCollectionEx<OlapNodeViewModel> _measures;


		public PlanningCubeViewModel(ApplicationContext ctx, Connection conn)
			: base(ctx)
		{
			_conn = conn;

			HierarchyTree measures = new HierarchyTree(Settings.LanguageID);
			measures.SetOlapContext(DataEngine, _conn, Settings, DataEngine.GetCubeProp(_conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"));
			measures.UpdateTreeView();

			Measures = new ObservableCollectionEx<OlapNodeViewModel>(measures.Nodes.Select(m=>new OlapNodeViewModel(Context, m)));
		}

		public ObservableCollectionEx<OlapNodeViewModel> Measures
		{
			set
			{
				if (value != Measures)
				{
					_measures = value;
					OnPropertyChanged("Measures");
				}
			}

			get
			{
				return _measures;
			}
		}

		public OlapNodeViewModel SelectedMeasure { get; set; }

		public override void AcceptEdit()
		{
			// With nothing selected, or with a node of another type selected, the call returns and
			// the edit is not accepted.
			if (SelectedMeasure == null || SelectedMeasure.Type != OlapObjectType.Measure)
				return;

			base.AcceptEdit();
		}
	}
}
