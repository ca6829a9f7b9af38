/*
 * Composes a spreadsheet page control from three children, CSS styles, the viewport serialiser and
 * the script serialiser, which render in the order they are added. All three share one
 * SpreadsheetViewState, so items gathered while rendering cells (such as image URLs or grids) are
 * available to the script output. Several properties forward to a single child (Zoom, RenderMode,
 * DataEngine), or to all three (BaseUrl). At render time the control gives itself an ID if it has
 * none, chooses the range to serialise, and renders only when a book is present.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.UI;
using SpreadsheetGear;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model.Widgets;
using TalmeVio.Web.Mvc.View;
using WebSheet = TalmeVio.Web.Mvc.Model.WebSheet;
using WebViewport = TalmeVio.Web.Mvc.Model.WebViewport;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	public class SpreadsheetView : SheetSerialiserBase, IWorkbookPartSource
	{
		/// <summary>
		/// One state instance created per view and handed to both sheetSer and script.
		/// </summary>
		protected readonly SpreadsheetViewState ssvState;
		protected ViewportSerialiser sheetSer;
		IRange m_Range;
		string m_BaseUrl;

		public ScriptSerialiser script { get; protected set; }

		public CssSerialiser styles { get; protected set; }

		public Control ctrl
		{
			get { return this; }
		}

		SpreadsheetViewState IWorkbookPartSource.ssView
		{
			get
			{
				return ssvState;
			}

		}

		public SpreadsheetView(MvcWorkbook mvcBook)
			: base(mvcBook)
		{
			ssvState = new SpreadsheetViewState();
			// Starts at zoom 100; the Zoom property forwards to this serialiser.
			sheetSer = new ViewportSerialiser(mvcBook.Book, 100, ssvState, WebRendererWS.DefaultCssCellPadding);
			script = new ScriptSerialiser(mvcBook, ssvState);
			styles = new CssSerialiser(mvcBook.Book, WebRendererWS.DefaultCssCellPadding);
			EnableViewState = false;
			sheetSer.EnableViewState = false;
			script.EnableViewState = false;
			styles.EnableViewState = false;

			sheetSer.SupressContainerDiv = true;
			// Frozen panes are allowed only for books published by version 7.1 or later.
			sheetSer.CanFreezePanes = Book.VersionPublishedBy >= new Version(7, 1);
			sheetSer.CanDisplayGroupings = false;
			sheetSer.IsCameraObject = false;
			sheetSer.RenderAllFloatingObjects = true;
			sheetSer.WriteInteractiveElements = true;

			// The styles, sheet and script children are added in this order, and they render in
			// this order.
			Controls.Add(styles);
			Controls.Add(sheetSer);
			Controls.Add(script);
		}

		public Browser.RenderModes RenderMode
		{
			get
			{
				return this.sheetSer.RenderMode;
			}
			set
			{
				this.sheetSer.RenderMode = value;
			}
		}


		public bool WriteInteractiveElements
		{
			get
			{
				return this.sheetSer.WriteInteractiveElements;
			}
			set
			{
				this.sheetSer.WriteInteractiveElements = value;
			}
		}

		public bool SupressScript
		{
			get
			{
				return this.script.SupressScript;
			}
			set
			{
				this.script.SupressScript = value;
			}
		}


		public override string ID
		{
			get
			{
				return base.ID;
			}
			set
			{
				base.ID = value;
			}
		}

		public IRange Range
		{
			get
			{
				return m_Range;
			}
			set
			{
				m_Range = value;
			}
		}

		public int Zoom
		{
			get
			{
				return sheetSer.Zoom;
			}
			set
			{
				sheetSer.Zoom = value;
			}
		}

		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			if (string.IsNullOrEmpty(ID))
				ID = "ssv" + Parent.Controls.IndexOf(this).ToString();

			// The script is given the sheet serialiser's render mode just before rendering.
			script.RenderMode = RenderMode;

			if (Book != null)
			{
				SetupSerialiserRange();
				base.Render(writer);
			}
		}

		/// <summary>
		/// Recursively collects viewport ranges whose viewports fall inside rng's container
		/// rectangle. Only the top call uses the caller's RenderAllObjects flag; nested calls
		/// always pass false.
		/// </summary>
		private void AddViewportRanges(IRange rng, List<IRange> Ranges, bool RenderAllObjects)
		{
			WebSheet sheet = Book.WebSheets[rng.Worksheet.Name];
			if (sheet.Viewports.Count > 0)
			{
				RectangleF containerRect = WebViewport.CalcDivSize(Book, rng, false);

				foreach (WebViewport viewport in sheet.Viewports)
				{
					// The point returned through the out parameter is discarded; only the
					// containment result matters.
					PointF dummy = new PointF();
					if (WebViewport.Contains(containerRect, viewport, RenderAllObjects, out dummy))
					{
						// The viewport address is taken with absolute references and an external
						// qualifier, then evaluated on the same worksheet.
						IRange range = rng.Worksheet.EvaluateRange(viewport.Range.GetAddress(true, true, true));
						Ranges.Add(range);
						AddViewportRanges(range, Ranges, false);
					}
				}
			}
		}

		/// <summary>
		/// Spreadsheet controls are either;
		///   (1) clipped to a range if provided, or;
		///   (2) rendered from book.GetRenderRange() if active sheet isn't a chart
		///   (3) rendered from active sheet if it is a chart
		/// </summary>

		private void SetupSerialiserRange()
		{
			if (Range != null)
			{
				// An explicit range always wins, even when the active sheet is a chart sheet.
				sheetSer.Range = Range;
			}
			else
			{
				//Ignore chart sheets
				if (Book.Workbook.ActiveSheet.Type == SpreadsheetGear.SheetType.Worksheet)
				{
					sheetSer.Range = Book.GetRenderRange();
				}
				else
				{
					sheetSer.Range = null;
				}
			}
		}

		public override DataEngine DataEngine
		{
			get
			{
				// The data engine is stored on the script serialiser.
				return script.DataEngine;
			}
			set
			{
				script.DataEngine = value;
			}
		}
		public List<Grid> GridsOnOtherSheetsToScript
		{
			get
			{
				return ssvState.Grids;
			}
		}

		public CssStyleCollection Style
		{
			get
			{
				return sheetSer.Style;
			}
		}

		public string BaseUrl
		{
			get { return m_BaseUrl; }
			// Setting the URL also copies it to the sheet, style and script children, so all of
			// them build URLs from the same base.
			set
			{
				m_BaseUrl = value;

				sheetSer.BaseUrl = value;
				styles.BaseUrl = value;
				script.BaseUrl = value;
			}
		}
	}
}
