/*
 * Serves a JSON interface for grid calculations by mapping route strings to handlers that read or
 * edit calculation view models. One constructor takes the collection view model and the other
 * takes a single calculation, and each handler works against whichever one was supplied. Both
 * constructors register a connection controller, a hierarchy picker and a hierarchy controller as
 * child controllers. The connection controller is kept so that every serialized calculation can
 * embed its connection info. Write handlers return the JSON string "ok".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Excel.Model;
using TalmeVio.ViewModel.ViewModels.Calculations;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
	public class GridCalculationsVueController : TalmeVio.ViewModel.VueControllers.VueController
	{
		private ConnectionVueController? _connCtrl;
		private readonly WorkbookSet _workbookSet;

		/// <summary>
		/// Only one of these is set, depending on the constructor. The list, delete and reorder
		/// handlers dereference ViewModel, so they need the collection constructor.
		/// </summary>
		private GridCalculationsViewModel? ViewModel { get; }
		private GridCalculationViewModel? CalculationViewModel { get; }

		public GridCalculationsVueController(ApplicationContext ctx, GridCalculationsViewModel calcs, WorkbookSet workbookSet) : base(ctx, new VueController(ctx))
		{
			_workbookSet = workbookSet;
			ViewModel = calcs;

			CreateControllers(calcs.Grid.Report.Connection);
			CreateHandlers();
		}

		public GridCalculationsVueController(ApplicationContext ctx, GridCalculationViewModel calc, WorkbookSet workbookSet) : base(ctx, new VueController(ctx))
		{
			_workbookSet = workbookSet;
			CalculationViewModel = calc;

			CreateControllers(calc.Grid.Report.Connection);
			CreateHandlers();
		}

		private void CreateControllers(Connection conn)
		{
			// The connection controller is created first because the hierarchy controller receives
			// it and GetGridCalculation later reads it through _connCtrl.
			_connCtrl = new ConnectionVueController(dhl);
			Controllers.Add(_connCtrl);

			Controllers.Add(new HierarchyPickerVueController(dhl, _ctrl, conn));
			
			Controllers.Add(new HierarchyVueController(dhl, null, _connCtrl));
		}

		private void CreateHandlers()
		{
			// args.parms carries the query values and args.incomingJson carries the posted body,
			// which only the set route reads.
			Handlers.Add("/getgridcalculations", (args) => GetGridCalculations());
			Handlers.Add("/getgridcalculation", (args) => GetGridCalculation());
			Handlers.Add("/setgridcalculation", (args) => SetGridCalculation(args.parms, args.incomingJson));
			Handlers.Add("/deletegridcalculation", (args) => DeleteGridCalculation(args.parms));
			Handlers.Add("/reordercalculations", (args) => ReorderCalculations(args.parms));
			
			Handlers.Add("/numberformatcalculation", (args) => NumberFormat(args.parms));
		}

		private string GetGridCalculations()
		{
			var json = new List<object>();
			// Each calculation goes through the same object builder, so the array keeps collection
			// order and every entry has one shape.
			foreach (GridCalculationViewModel calc in ViewModel!.Calculations)
			{
				json.Add(GetGridCalculation(calc));
			}
			return JsonConvert.SerializeObject(json);
		}

		private string GetGridCalculation()
		{
			return JsonConvert.SerializeObject(GetGridCalculation(CalculationViewModel!));
		}

		/// <summary>
		/// The anonymous object's property names become the JSON keys the client sees. Dimensions
		/// are wrapped as { hierarchy: { uniqueName, caption } }, the same shape SetGridCalculation
		/// reads back from linkedDimensions. Attached calculations are flagged isCalculation =
		/// true.
		/// </summary>
		private dynamic GetGridCalculation(GridCalculationViewModel calc)
		{
			return new
			{
				caption = calc.Calculation.Caption,
				uniqueName = calc.Calculation.UniqueName,
				formula = calc.Calculation.Formula,
				linkedMemberType = calc.Calculation.LinkedMemberType,
				insertBefore = calc.Calculation.InsertBefore,
				insertAt = calc.InsertAt,
				attachedToAxis = calc.Calculation.LinkedAxis,
				attachedToSlice = GetCubeSliceJson(calc.AttachedToSlice!),
				attachedToCalcs = calc.AttachedToCalcs.Select(c => new { uniqueName = c.UniqueName, caption = c.Caption, isCalculation = true }),
				attachedToDimensions = calc.AttachedToDimensions.Select(dim => new { hierarchy = new { uniqueName = dim.UniqueName, caption = dim.Caption } }),
				titleOnOuterDimension = calc.Calculation.TitleOnOuterDimension,
				connection = _connCtrl!.GetConnectionInfoJson(calc.Grid.Report.Connection, null),
			};
		}

		private string DeleteGridCalculation(Dictionary<string, string> query)
		{
			// A missing "uniqueName" key throws KeyNotFoundException. An unknown name deletes
			// nothing but still returns "ok".
			var un = query["uniqueName"];

			var calc = ViewModel!.Collection.FirstOrDefault(c => c.UniqueName == un);
			if (calc != null)
			{
				ViewModel.DeleteCalculation(calc);
			}

			return JsonConvert.SerializeObject("ok");
		}

		private string SetGridCalculation(Dictionary<string, string> query, string json)
		{
			var data = JsonConvert.DeserializeObject<dynamic>(json);
			var un = (string)data.uniqueName;

			// In single-calculation mode, that calculation is edited whatever uniqueName the JSON
			// holds. Otherwise the match uses a case-sensitive Equals, and when nothing matches,
			// nothing changes and "ok" is still returned.
			var calc = CalculationViewModel ?? ViewModel!.Calculations.FirstOrDefault(c => c.Calculation.UniqueName.Equals(un));
			if (calc != null)
			{
				calc.Calculation.Caption = (string)data.caption;
				calc.Calculation.LinkedMemberType = Enum.ParseEnum<LinkedMemberType>((string)data.linkedMemberType);
				calc.Calculation.InsertBefore = (bool)data.insertBefore;
				// insertAt is optional: when it is absent or null, the current position is kept.
				if (data.insertAt != null)
				{
					calc.InsertAt = (int)data.insertAt;
				}
				
				calc.Calculation.LinkedAxis = Enum.ParseEnum<Axes>((string)data.attachedToAxis);
				calc.Calculation.TitleOnOuterDimension = (bool)data.titleOnOuterDimension;

				SetCubeSlice(calc.AttachedToSlice!, calc.Grid.Report.Connection, query, data.linkedMembers);


				// The attached calculations are rebuilt from scratch. Names in linkedMembersCalcs
				// with no client calculated member on the report are dropped silently.
				// SetLinkedMembers runs only after both the slice and this list are updated.
				calc.AttachedToCalcs.Clear();
				foreach (var linkedCalc in data.linkedMembersCalcs)
				{
					var matchingCalc = calc.Grid.Report.ClientCalculatedMembers.FirstOrDefault(cm => cm.UniqueName == (string)linkedCalc.uniqueName);
					if (matchingCalc != null)
					{
						calc.AttachedToCalcs.Add(matchingCalc);
					}
				}

				calc.SetLinkedMembers();

				// The dimensions are always cleared but are refilled only for non-Member link
				// types, so switching to Member leaves none. Entries with an empty unique name are
				// skipped.
				calc.Calculation.LinkedDimensions.Clear();
				if (calc.Calculation.LinkedMemberType != LinkedMemberType.Member)
				{
					foreach (var attachedToDimension in data.linkedDimensions)
					{
						var un2 = (string)attachedToDimension.hierarchy.uniqueName;
						if (!string.IsNullOrEmpty(un2))
						{
							calc.Calculation.LinkedDimensions.Add(un2);
						}
					}
				}
			}
			
			return JsonConvert.SerializeObject("ok");
		}

		private string ReorderCalculations(Dictionary<string, string> query)
		{
			// Both values must parse as integers, or int.Parse throws FormatException. For
			// example, from=3 and to=0 are passed to MoveCalculation as 3 and 0.
			var from = int.Parse(query["from"]);
			var to = int.Parse(query["to"]);

			ViewModel!.MoveCalculation(from, to);

			return JsonConvert.SerializeObject("ok");
		}
		
		private string NumberFormat(Dictionary<string, string> query)
		{
			var caption = query["caption"];

			// The form is shown for the given caption, and "ok" is returned once ShowFormatForm
			// returns.
			FormatMemberForm.ShowFormatForm("TalmeVioCalculation", caption, _workbookSet, false, true);

			return JsonConvert.SerializeObject("ok");
		}
	}
}
