/*
 * Collects the grid members under an Excel selection and groups them into complete tuples per grid
 * and axis, alongside helpers for WebView2 options, the Excel application, a grid controller, axis
 * design permissions and dialog ownership. GetSelectedMembersImpl yields one entry per qualifying
 * cell. GetSelectedTuples sorts those entries so that cells sharing grid, axis and member position
 * sit together, then turns each such run into one array.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Interop;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using Range = TalmeVio.Excel.Model.Range;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Tuple = System.Tuple;
using Action = System.Action;

namespace TalmeVio.Excel.Addin
{
	public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
	{
		/// <summary>
		/// A run is kept only when its length equals the count from MembersOnAxis for that axis.
		/// For example, on an axis where that count is 2, selecting just one of the two cells of a
		/// row header gives a run of 1, and that run is dropped.
		/// </summary>
		internal Dictionary<Grid, Dictionary<Axes, List<MemberInfo[]>>> GetSelectedTuples(Range cells)
		{
			IOrderedEnumerable<Tuple<Grid, MemberInfo, GridMemberCell>> selectedMembersImpl = GetSelectedMembersImpl(cells, true).OrderBy((Tuple<Grid, MemberInfo, GridMemberCell> item) => item.Item1.Guid).ThenBy((Tuple<Grid, MemberInfo, GridMemberCell> item) => item.Item3.Axis).ThenBy((Tuple<Grid, MemberInfo, GridMemberCell> item) => item.Item3.Member).ThenBy((Tuple<Grid, MemberInfo, GridMemberCell> item) => item.Item3.Dimension);
			Dictionary<Grid, Dictionary<Axes, List<MemberInfo[]>>> ret = new Dictionary<Grid, Dictionary<Axes, List<MemberInfo[]>>>();
			Grid lastGrid = null;
			Axes lastAx = Axes.Unused;
			int lastMem = -1;
			List<MemberInfo> mems = null;
			// Flushes the current run into the nested dictionaries, creating the per-grid and
			// per-axis entries on first use. When mems is null, as on the first call, the check
			// short-circuits before lastGrid, which is still null, is touched.
			Action addMems = delegate
			{
				if (mems != null && mems.Count == lastGrid.MembersOnAxis(lastAx).Count)
				{
					if (!ret.TryGetValue(lastGrid, out Dictionary<Axes, List<MemberInfo[]>> gridAxes))
					{
						gridAxes = new Dictionary<Axes, List<MemberInfo[]>>();
						ret.Add(lastGrid, gridAxes);
					}
					if (!gridAxes.TryGetValue(lastAx, out List<MemberInfo[]> axesMems))
					{
						axesMems = new List<MemberInfo[]>();
						gridAxes.Add(lastAx, axesMems);
					}
					axesMems.Add(mems.ToArray());
				}
			};
			foreach (Tuple<Grid, MemberInfo, GridMemberCell> t in selectedMembersImpl)
			{
				// Grids are compared by reference here but sorted by Guid. A change in grid, axis
				// or member position closes the previous run and starts a new one.
				if (!ReferenceEquals(lastGrid, t.Item1) || lastAx != t.Item3.Axis || lastMem != t.Item3.Member)
				{
					addMems();
					mems = new List<MemberInfo>();
				}
				mems.Add(t.Item2);
				lastGrid = t.Item1;
				lastAx = t.Item3.Axis;
				_ = t.Item3.Dimension;
				lastMem = t.Item3.Member;
			}
			// Flushes the last run, which no key change inside the loop would close.
			addMems();
			return ret;
		}

		/// <summary>
		/// Runs lazily, so the safe-locale scope stays open until the caller finishes or disposes
		/// the enumeration.
		/// </summary>
		private IEnumerable<Tuple<Grid, MemberInfo, GridMemberCell>> GetSelectedMembersImpl(Range cells, bool includeMergedCells)
		{
			using (ExcelSafeLocale.BeginSafeLocale())
			{
				if (cells == null)
				{
					yield break;
				}
				try
				{
					// When merged cells are excluded and the selection is exactly one merged area,
					// the selection is narrowed to that area's root cell. A failure in this check
					// is ignored and the original range is used.
					if (!includeMergedCells && cells.Count > 1 && cells.IsInMerge)
					{
						TalmeVio.Model.Range rngScreenCell = cells[0, 0];
						if (rngScreenCell.IsMergeRoot && rngScreenCell.MergeArea.GetAddress() == cells.GetAddress())
						{
							cells = (Range)rngScreenCell;
						}
					}
				}
				catch
				{
				}
				Workbook oWB = cells.Worksheet.Workbook;
				foreach (Microsoft.Office.Interop.Excel.Range c in cells.ExcelRange)
				{
					Range rngCell = Range.CreateRange(oWB, c);
					// Non-root cells of a merge are skipped so that a merged header is reported
					// only once.
					if (!includeMergedCells && rngCell.IsInMerge && !rngCell.IsMergeRoot)
					{
						continue;
					}
					// Only cells that resolve to a grid member whose type is Member are yielded.
					if (!GetGridMember(rngCell, out Grid grid, out Axes ax, out int mem, out MemberInfo member, out int dim) || member.MemberType != MemberInfo.MemberTypes.Member)
					{
						continue;
					}
					GridMemberCell gmc = new GridMemberCell(ax, mem, dim, member.UniqueName, member.MemberType);
					yield return Tuple.Create(grid, member, gmc);
				}
			}
		}

		private CoreWebView2EnvironmentOptions GetWebViewOptions()
		{
			CoreWebView2EnvironmentOptions ret = new CoreWebView2EnvironmentOptions();
			ret.AllowSingleSignOnUsingOSPrimaryAccount = WorkbookSet.UserSettings.AllowSingleSignOnUsingOSPrimaryAccount;
			if (WorkbookSet.UserSettings.WebView2LoggingEnabled)
			{
				string logArgs = "--enable-logging=1 --v=1 --vmodule";
				// The log path is wrapped in quotes so that a path with spaces stays a single
				// browser argument.
				if (WorkbookSet.UserSettings.WebView2LoggingPath != null)
				{
					logArgs += " --log-file=\"" + WorkbookSet.UserSettings.WebView2LoggingPath + "\"";
				}
				ret.AdditionalBrowserArguments = logArgs;
			}
			return ret;
		}

		private Microsoft.Office.Interop.Excel.Application GetApplication()
		{
			return WorkbookSet.Application;
		}

		private IGridController GetGridController()
		{
			return new ExcelGridController(WorkbookSet.DataEngine, (TalmeVio.Model.Workbook)WorkbookSet.GetWorkbook());
		}

		/// <summary>
		/// Only the Rows and Columns axes are gated by grid permissions. Any other axis returns
		/// true.
		/// </summary>
		internal static bool GridDimensionsAreDesignable(Grid g, Axes a)
		{
			if (a == Axes.Rows)
			{
				return g.Permissions.IsPermissionAllowed(GridPermissions.RowMembers);
			}
			if (a == Axes.Columns)
			{
				return g.Permissions.IsPermissionAllowed(GridPermissions.ColumnMembers);
			}
			return true;
		}

		private class FormConfigurer : IFormConfigurer
		{
			private IntPtr _excelHwnd;

			public FormConfigurer(IntPtr excelHwnd)
			{
				_excelHwnd = excelHwnd;
			}

			public void Configure(IForm frm, IntPtr? owner)
			{
				if (frm is System.Windows.Window w)
				{
					IntPtr ownerHWnd = GetOwner(owner);
					System.Windows.Interop.HwndSource owningSource = System.Windows.Interop.HwndSource.FromHwnd(ownerHWnd);
					// A handle that belongs to a WPF window becomes the managed Owner. Any other
					// handle is set as the native owner through WindowInteropHelper.
					if (owningSource?.RootVisual is System.Windows.Window ownerWindow)
					{
						w.Owner = ownerWindow;
						return;
					}
					WindowInteropHelper wih = new WindowInteropHelper(w);
					wih.Owner = ownerHWnd;
				}
			}

			public void Configure(System.Windows.Forms.Form frm, IntPtr? owner)
			{
				// If the handle is not a Windows Forms Form, the cast yields null and the form is
				// left without an owner.
				frm.Owner = (Control.FromHandle(GetOwner(owner)) as System.Windows.Forms.Form);
			}

			public IntPtr GetOwner(IntPtr? owner = null)
			{
				// An explicit owner wins. Otherwise the active window is used, then the stored
				// Excel handle if there is no active window.
				if (owner.HasValue)
				{
					return owner.Value;
				}
				IntPtr activeHwnd = TalmeVio.Excel.UserInterface.Interop.Com.GetActiveWindow();
				return activeHwnd != IntPtr.Zero ? activeHwnd : _excelHwnd;
			}
		}
	}
}
