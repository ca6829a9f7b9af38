/*
 * Collects the floating web objects on a sheet that WebViewport.Contains accepts against the
 * rectangle of a given range, together with each object's location and sheet name. Boolean flags
 * choose which object kinds are gathered, one flag per kind, except that GetPowerBI covers
 * reports, dashboards and tiles. Viewports found on the range are then searched in turn by child
 * finders that copy this finder's flags and share its result list. Objects are matched by
 * reference, so none is added to the results twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View
{
	public class FloatingObjectFinder
	{
		#region Local Data
		private WebBook m_Book;
		private SpreadsheetGear.IRange m_Range;
		private ObjectsToFind m_ObjectsToFind;
		#endregion

		#region public properties

		public bool GetCharts
		{
			set;
			get;
		}
		public bool GetSmallMultipleCharts
		{
			set;
			get;
		}
		public bool GetBusinessCharts
		{
			set;
			get;
		}
		public bool GetTreemaps
		{
			set;
			get;
		}
		public bool GetTimeCharts
		{
			set;
			get;
		}
		public bool GetMaps
		{
			set;
			get;
		}
		public bool GetImages
		{
			set;
			get;
		}
		public bool GetCombos
		{
			set;
			get;
		}
		public bool GetButtons
		{
			set;
			get;
		}
		public bool GetCheckboxes
		{
			set;
			get;
		}
		public bool GetRadioButtons
		{
			set;
			get;
		}
		public bool GetTextboxes
		{
			set;
			get;
		}
		public bool GetDimensionSlicers
		{
			set;
			get;
		}
		public bool GetViewports
		{
			set;
			get;
		}
		public bool GetRepeaters
		{
			set;
			get;
		}
		public bool GetPowerBI
		{
			set;
			get;
		}
		public bool GetWidgets
		{
			set;
			get;
		}
		/// <summary>
		/// The setter assigns the value to all seventeen kind flags. The getter is true only when
		/// every one of them is true.
		/// </summary>
		public bool GetAll
        {
			set {
				GetWidgets = GetPowerBI = GetRepeaters = GetViewports = GetDimensionSlicers = GetTextboxes =
					GetRadioButtons = GetCheckboxes = GetButtons = GetCombos = GetImages = GetMaps = GetTimeCharts =
					GetTreemaps = GetBusinessCharts = GetSmallMultipleCharts = GetCharts = value;
			}
			get
            {
                return GetCharts && GetSmallMultipleCharts && GetBusinessCharts && GetTreemaps && GetTimeCharts && GetMaps &&
					GetImages && GetCombos && GetButtons && GetCheckboxes && GetRadioButtons && GetTextboxes &&
					GetDimensionSlicers && GetViewports && GetRepeaters && GetPowerBI && GetWidgets;
			}
		}
		#endregion
		#region public functions
		/// <summary>
		/// Copies every kind flag but leaves the book, range and search mode unchanged, so a child
		/// finder keeps its own range and mode.
		/// </summary>
		public void CopySettingFrom(FloatingObjectFinder finderFrom)
		{
			this.GetCharts = finderFrom.GetCharts;
			this.GetSmallMultipleCharts = finderFrom.GetSmallMultipleCharts;
			this.GetBusinessCharts = finderFrom.GetBusinessCharts;
			this.GetTreemaps = finderFrom.GetTreemaps;
			this.GetTimeCharts = finderFrom.GetTimeCharts;
			this.GetMaps = finderFrom.GetMaps;
			this.GetImages = finderFrom.GetImages;
			this.GetCombos = finderFrom.GetCombos;
			this.GetButtons = finderFrom.GetButtons;
			this.GetCheckboxes = finderFrom.GetCheckboxes;
			this.GetRadioButtons = finderFrom.GetRadioButtons;
			this.GetTextboxes = finderFrom.GetTextboxes;
			this.GetDimensionSlicers = finderFrom.GetDimensionSlicers;
			this.GetViewports = finderFrom.GetViewports;
			this.GetRepeaters = finderFrom.GetRepeaters;
			this.GetPowerBI = finderFrom.GetPowerBI;
			this.GetWidgets = finderFrom.GetWidgets;
		}
		#endregion
		#region Constructor
		public FloatingObjectFinder(WebBook Book, SpreadsheetGear.IRange Range, ObjectsToFind ObjectsToFind)
		{
			m_Book = Book;
			m_Range = Range;
			m_ObjectsToFind = ObjectsToFind;
		}
		#endregion
		#region Public Data
		/// <summary>
		/// The mode is handed to WebViewport.Contains as a bool: true for AllOnSheet, false for
		/// InRangeOnly.
		/// </summary>
		public enum ObjectsToFind
		{
			AllOnSheet,
			InRangeOnly
		}

		/// <summary>
		/// Read-only result: the object found, the location reported by the containment test, and
		/// the name of the sheet it was found on.
		/// </summary>
		public struct FoundObject
		{
			private readonly IFloatingWebObject m_Object;
			private readonly PointF m_RelativePosition;
			private readonly string m_SheetName;

			public FoundObject(IFloatingWebObject Object, PointF RelativePosition, string SheetName)
			{
				m_Object = Object;
				m_RelativePosition = RelativePosition;
				m_SheetName = SheetName;
			}

			public IFloatingWebObject Object
			{
				get { return m_Object; }
			}

			public PointF RelativePosition
			{
				get { return m_RelativePosition; }
			}

			public string SheetName
			{
				get { return m_SheetName; }
			}
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Starts the recursive search with no viewports visited yet and returns every object
		/// gathered across all nesting levels.
		/// </summary>
		public List<FoundObject> FindObjects()
		{
			List<FoundObject> Objs = new List<FoundObject>();

			FindObjects(Objs, new List<WebViewport>()); // Pass in empty list for views
			return Objs;
		}
		#endregion
		#region Private Methods
		/// <summary>
		/// Linear scan comparing by reference, so each check costs time in proportion to the number
		/// of objects found so far.
		/// </summary>
		private bool ObjectFound(List<FoundObject> FoundObjs, IFloatingWebObject obj)
		{
			foreach (FoundObject Found in FoundObjs)
				if (Found.Object == obj) return true;
			return false;
		}
		/// <summary>
		/// Looks for Objects, uses recursion to iterate through the Views themselves
		/// </summary>
		/// <param name="objs">List of objects</param>
		/// <param name="viewports">List of all views found</param>
		private void FindObjects(List<FoundObject> objs, List<WebViewport> viewports)
		{
			// All containment tests at this level measure against this rectangle, derived from the
			// finder's range.
			RectangleF Rect = WebViewport.CalcDivSize(m_Book, m_Range, false);
			WebSheet Sheet = (WebSheet)m_Book.Worksheets[m_Range.Worksheet.Name];
			// If the sheet lookup yields null, the search ends here with nothing added at this
			// level.
			if (Sheet == null) return;
			string SheetName = Sheet.Name;

			FindObjects(objs, SheetName, Rect, GetCharts, Sheet.Charts.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetSmallMultipleCharts, Sheet.SmallMultipleCharts.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetBusinessCharts, Sheet.BusinessCharts.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetTreemaps, Sheet.Treemaps.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetMaps, Sheet.Maps.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetImages, Sheet.Images.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetCombos, Sheet.ComboBoxes.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetButtons, Sheet.Buttons.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetCheckboxes, Sheet.CheckBoxes.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetRadioButtons, Sheet.RadioButtons.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetTextboxes, Sheet.Textboxes.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetDimensionSlicers, Sheet.DimensionSlicers.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetRepeaters, Sheet.Repeaters.Cast<IFloatingWebObject>());
			// The three Power BI collections all answer to the one GetPowerBI flag.
			FindObjects(objs, SheetName, Rect, GetPowerBI, Sheet.PowerBIReports.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetPowerBI, Sheet.PowerBIDashboards.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetPowerBI, Sheet.PowerBITiles.Cast<IFloatingWebObject>());
			FindObjects(objs, SheetName, Rect, GetWidgets, Sheet.WidgetContainers.Cast<IFloatingWebObject>());

			// Find objects in viewports
			// We need to gather viewports into one list first as IEnumerable is immutable
			List<WebViewport> AllViewportsFound = new List<WebViewport>();
			// A viewport is taken only when it lies in the rectangle, is not already a result, and
			// has not already been visited. It is always recorded for the deeper search, but it
			// appears in the results only when GetViewports is set.
			foreach (WebViewport view in Sheet.VisibleViewports)
			{
				PointF ObjLocation;
				// From a usability point of view , we do not want to include any hidden views, and we want to ensure we have not already Added this view.
				// Headers and queries aren't checked as they're embedded viewport's visible within the paren't range.
				if (Contains(Rect, view, out ObjLocation)) 
					if (!ObjectFound(objs, view)) 
						if (!viewports.Any(vp => vp == view))
						{
							AllViewportsFound.Add(view);
							viewports.Add(view);
							if (GetViewports)
								objs.Add(new FoundObject(view, ObjLocation, Sheet.Name));
						};
			}
			// Then scan the selected viewports for their contents
			// They are recursed so that even viewports in viewports can be discovered
			foreach (WebViewport view in AllViewportsFound)
			{
				// Only if it has a range - no point in going any deeper
				if (view.Type == TalmeVio.Model.Viewport.Types.Report || view.Type == TalmeVio.Model.Viewport.Types.Headers || view.Type == TalmeVio.Model.Viewport.Types.Query || view.Type == TalmeVio.Model.Viewport.Types.Diagnostics)
				{
					// An invalid viewport gets no child range, so its contents are not searched.
					SpreadsheetGear.IRange rngChild = !view.IsValid ? null : m_Range.Worksheet.EvaluateRange(view.Range.GetAddress());
					if (rngChild != null)
					{	
						// Note the list of viewports is checked as we may be doubling up
						FloatingObjectFinder finder = new FloatingObjectFinder(m_Book, rngChild, ObjectsToFind.InRangeOnly);
						// The child uses InRangeOnly mode, so only objects inside the viewport's
						// own range are taken from it.
						finder.CopySettingFrom(this);
						// The child gets a copy of the visited list, so viewports it records do
						// not appear in this level's list; the shared result list is what prevents
						// duplicate objects.
						List<WebViewport> tempViewport = new List<WebViewport>();
						tempViewport.AddRange(viewports);
						finder.FindObjects(objs, tempViewport);
					}
				}
			}
		}

		/// <summary>
		/// Does nothing unless FindType is set; otherwise it adds each candidate that passes the
		/// containment test and is not already in the list.
		/// </summary>
		private void FindObjects<T>(List<FoundObject> objs, string SheetName, RectangleF Rect, bool FindType, IEnumerable<T> Candidates) where T : IFloatingWebObject
		{
			PointF ObjLocation;
			if (FindType)
			{
				foreach (T obj in Candidates)
				{
					if (Contains(Rect, obj, out ObjLocation)) if (!ObjectFound(objs, obj)) objs.Add(new FoundObject(obj, ObjLocation, SheetName));
				}
			}
		}
		protected bool Contains(RectangleF rect, IFloatingWebObject obj, out PointF ObjLocation)
		{
			return WebViewport.Contains(rect, obj, m_ObjectsToFind == ObjectsToFind.AllOnSheet, out ObjLocation);
		}
		#endregion
	}
}
