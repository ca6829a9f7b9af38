/*
 * Collects the settings for a propagate operation from a Vue form and reports the outcome to the
 * host through the OK or Cancel event. The form's flow is getpropagatedef to show the form,
 * setpropagatethierarchy when the user picks a dimension, and finally setpropagatedef or
 * cancelpropagateform. The working report and _dim come from a report that the data engine builds
 * from the passed report's connection. The hierarchy view model, however, points at the passed
 * report and its dimension. Dimension, MemberList and the four flags are filled only by
 * setpropagatedef, just before OK is raised.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.Readers;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using Newtonsoft.Json;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
	public class PropagateVueController : TalmeVio.ViewModel.VueControllers.VueController
	{
		private TalmeVio.Data.ReportDefinition.Report _report;
		private TalmeVio.Data.ReportDefinition.Dimension _dim;
		private TalmeVio.Model.Workbook _book;
		private ConnectionVueController _connCtrl;
		private HierarchyVueController _hierCtrl;

		public event EventHandler OK;
		public event EventHandler Cancel;

		public string Dimension { get; private set; }
		public List<string> MemberList { get; private set; }
		public bool AsValues { get; private set; }
		public bool KeepGridsActive { get; private set; }
		public bool MoveGridRanges { get; private set; }
		public bool NewWorkbook { get; private set; }

		public PropagateVueController(ApplicationContext ctx, TalmeVio.Model.Workbook book, TalmeVio.Data.ReportDefinition.Report rep, TalmeVio.Data.ReportDefinition.Dimension defaultDim) : base(ctx, new VueController(ctx))
		{
			_book = book;
			// _dim is always looked up in this built report, never in rep, so moving it to rows
			// later acts on this report.
			_report = dhl.DataEngine.BuildReport(rep.Connection, true);

			// We need to get a clone for this hierarchy dimension
			_dim = _report.FindDimension(defaultDim.UniqueName);

			// The picker shares _ctrl with this controller and is given the original connection.
			HierarchyPickerVueController hpicker = new HierarchyPickerVueController(ctx, _ctrl, rep.Connection);
			Controllers.Add(hpicker);

			// HierarchyVueController
			HierarchyViewModel hm = new HierarchyViewModel();
			hm.Connection = rep.Connection;
			hm.Report = rep;
			hm.Hierarchy = defaultDim;

			_connCtrl = new ConnectionVueController(ctx);
			_hierCtrl = new HierarchyVueController(ctx, hm, _connCtrl);
			Controllers.Add(_hierCtrl);

			// MemberList starts empty, so a host reading it before OK, or after a cancel, sees no
			// members.
			MemberList = new List<string>();

			// Handler: Called by Vue to get propagate def
			Handlers.Add("/getpropagatedef", (args) => GetPropagateDef());

			// Handler: Called by Vue to set the propagate def
			Handlers.Add("/setpropagatedef", (args) => SetPropagateDef(args.incomingJson));

			// Handler: Called by Vue to signal an end to the propagate def
			Handlers.Add("/cancelpropagateform", (args) => OnCancel());

			// Handler: Called by Vue signal the setting of a dimension
			Handlers.Add("/setpropagatethierarchy", (args) => SetHierarchy(args.parms));
		}

		private string SetHierarchy(Dictionary<string, string> query)
		{
			string uname = query["uniqueName"];
			// An unknown unique name keeps the previous _dim, and its hierarchy JSON is returned
			// instead.
			if (_report.TryFindDimension(uname, out var dim))
				_dim = dim;

			return JsonConvert.SerializeObject(_hierCtrl.GetHierarchyJson(_dim, _book, _report.Connection));
		}

		private string GetPropagateDef()
		{
			return JsonConvert.SerializeObject(
				new
				{
					connectionInfo = _connCtrl.GetConnectionInfoJson(_report.Connection, null),
					hierarchy = _hierCtrl.GetHierarchyJson(_dim, _book, _report.Connection),
					asValues = AsValues,
					keepGridsActive = KeepGridsActive,
					moveGridRanges = MoveGridRanges,
					newWorkbook = NewWorkbook
				});
		}

		private string SetPropagateDef(string json)
		{
			// The JSON is parsed as dynamic, so a missing field only fails when it is used;
			// casting an absent flag to bool throws at that point.
			dynamic def = JsonConvert.DeserializeObject(json);
			_hierCtrl.SetHierarchyFromJson(_book, _report.Connection, _report, def.hierarchy, _dim);
			// The dimension is moved onto the rows axis so that the query below returns its
			// members under Axes.Rows.
			_dim.Move(Axes.Rows);
			Dimension = _dim.UniqueName;

			//Read the members
			MemberReader mReader = new MemberReader();
			dhl.DataEngine.ExecuteQueryReader(_report, mReader);
			MemberList.Clear();
			// Only the first list under Rows is copied; with no Rows entry or an empty list,
			// MemberList stays empty.
			if (mReader.AxisDimensions.TryGetValue(Axes.Rows, out var list) && list.Count > 0)
				MemberList.AddRange(list[0]);


			// Read the settings
			AsValues = (bool)def.insertText;
			KeepGridsActive = (bool)def.keepGridsActive;
			MoveGridRanges = (bool)def.updateGridRanges;
			NewWorkbook = (bool)def.newWorkbook;

			// OK is raised only after every property is set, so handlers can read them; the event
			// args are null.
			OK?.Invoke(this, null);
			return JsonConvert.SerializeObject("ok");
		}

		private string OnCancel()
		{
			// Cancel leaves Dimension, MemberList and the flags as they were.
			Cancel?.Invoke(this, null);
			return JsonConvert.SerializeObject("ok");
		}
	}
}
