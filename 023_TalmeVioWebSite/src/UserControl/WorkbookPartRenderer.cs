using System;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Site.WebControls;
using System.Web.UI;

namespace TalmeVio.Web.Site.UserControl
{
	/// <summary>
	/// Responsible for rendering the worksheet and its controls, plus tools and slicers part of a workbook, given a instance of IWorkbookPartSource which provides suitable caching for controls.
	/// </summary>
	public class WorkbookPartRenderer
	{
		/// <summary>
		/// Get/Set which parts are rendered with the same object on every render call.
		/// </summary>
		public WorkbookParts Parts { get; set; }
		/// <summary>
		/// Indication that the worksheet part will be rendered.
		/// </summary>
		public bool RenderWorksheet { get { return Parts.HasFlag(WorkbookParts.Worksheet); } }
		/// <summary>
		/// Indication that the workbook slicers part will be rendered.
		/// </summary>
		public bool RenderWorkbookSlicers { get { return Parts.HasFlag(WorkbookParts.WorkbookSlicers); } }

		private WebBook Book;
		private IWorkbookPartSource Wps;
		private int Zoom;

		/// <summary>
		/// Provides the necessary dependencies to make it work.
		/// </summary>
		/// <param name="book">The WebBook whose workbook is currently displayed.</param>
		/// <param name="wps">Provider of controls and a script serialiser, which are expected to re-use the same instances for the controls and serialiser for same objects if they are not marked as changed.</param>
		/// <param name="zoom">The zoom value from the browser client doing the rendering.</param>
		public WorkbookPartRenderer(WebBook book, IWorkbookPartSource wps, int zoom)
		{
			Book = book;
			Wps = wps;
			Zoom = zoom;
			Parts = WorkbookParts.All;
		}

		/// <summary>
		/// Renders the configured parts. Parts rendered here are strings for the worksheet tabs and each of the rendered tools, the tools slicers list pane and the workbook slicers list pane, which in cases where a control cannot provide a string render and insert the object.
		/// </summary>
		/// <param name="StateID">Anti-forgery identifier to mark which state was rendered from.</param>
		/// <param name="WriteBookLevelObjects">Whether the book-level objects are in the annotation, typically first rendering of the workbook in a browser session.</param>
		/// <param name="html">Generated HTML string</param>
		/// <param name="slicerPaneHtml">Generated slicer pane HTML string</param>
		/// <param name="css">Generated CSS string</param>
		/// <param name="json">Generated JSON string to represent the annotations for this call to render the parts of the page.</param>
		public void RenderParts(int StateID, bool WriteBookLevelObjects, out string html, out string slicerPaneHtml, out string css, out object json)
		{
			// The overload below leaves the style sheet suppressed, so it is re-enabled here
			// before the CSS is written; without this the CSS would be produced while still
			// suppressed.
			RenderParts(StateID, WriteBookLevelObjects, null, out html, out slicerPaneHtml, out json);

			Wps.styles.RenderSupressed = false;
			css = Wps.styles.ToHtml(200);
		}

		/// <summary>
		/// Renders the configured parts. Parts rendered here are strings for the worksheet tabs and each of the rendered tools, the tools slicers list pane and the workbook slicers list pane, which in cases where a control cannot provide a string render and insert the object.
		/// </summary>
		/// <param name="StateID">Anti-forgery identifier to mark which state was rendered from.</param>
		/// <param name="WriteBookLevelObjects">Whether the book-level objects are in the annotation, typically first rendering of the workbook in a browser session.</param>
		/// <param name="html">Generated HTML string</param>
		/// <param name="slicerPaneHtml">Generated slicer pane HTML string</param>
		/// <param name="json">Generated JSON string to represent the annotations for this call to render the parts of the page.</param>
		public void RenderParts(int StateID, bool WriteBookLevelObjects, List<UIMessage> messages, out string html, out string slicerPaneHtml, out object json)
		{
			// Styles and script are suppressed while the worksheet and slicer HTML is built, so
			// that rendering the controls only collects annotations instead of writing them
			// inline.
			Wps.styles.RenderSupressed = true;
			Wps.script.SupressScript = true; // this is what will be used for JSON serialisation

			// Null when the worksheet part is excluded from Parts, so callers must handle a null
			// html.
			html = RenderWorksheet ? Wps.ctrl.ToHtml(16) : null; // worksheet controls are rendered in parts, slicers etc rendered as inline elements (which is then parsed by workbookinc script)


			// slicers pane
			bool WriteBookLevelSlicers = true; // Only write the book slicer annotation with the book so updates to pane itself by user are not overwritten by the page update
			// No pane is built when the part is excluded or the book has no dimension slicers;
			// slicerPaneHtml is then null rather than an empty string.
			if (!this.RenderWorkbookSlicers || Book.DimensionSlicers.Count == 0)
				slicerPaneHtml = null;
			else
			{
				SpreadsheetControls.SuppressibleDiv slicerPane = new SpreadsheetControls.SuppressibleDiv();
				slicerPane.Supress = true;
				for (int i = 0; i < Book.DimensionSlicers.Count; i++)
				{
					TalmeVio.Model.WorkbookDimensionSlicer bds = Book.DimensionSlicers[i];
					// Width comes from the horizontal size and height from the vertical size, so
					// the slicer fits in either pane orientation.
					bds.Slicer.Width = bds.WidthWhenHorizontal;
					bds.Slicer.Height = bds.HeightWhenVertical;
					// The loop index is passed as the slicer's identity, so the order of
					// Book.DimensionSlicers must match what the client expects.
					SpreadsheetControls.DimensionSlicerSerialiser slicerSerialiser = new SpreadsheetControls.DimensionSlicerSerialiser(Book, null, Zoom, (DimensionSlicer)bds.Slicer, i);
					slicerSerialiser.WriteInteractiveElements = true;
					slicerPane.Controls.Add(slicerSerialiser);
				}
				slicerPaneHtml = slicerPane.ToHtml();
			}
			// The script is only re-enabled after all controls have rendered, so GenerateJson sees
			// every annotation they registered.
			Wps.script.SupressScript = false;
			Wps.script.StateID = StateID;
			Wps.script.WriteBookLevelScript = WriteBookLevelObjects;
			Wps.script.WriteBookLevelSlicers = WriteBookLevelSlicers;
			Wps.script.Messages = messages;
			json = Wps.script.GenerateJson();
		}

		/// <summary>
		/// Used to specify which parts are rendered in certain calls to render parts
		/// </summary>
		[Flags]
		public enum WorkbookParts
		{
			/// <summary>
			/// No part is rendered.
			/// </summary>
			None = 0x0,
			/// <summary>
			/// Tools and controls should be rendered in the worksheet.
			/// </summary>
			Worksheet = 0x1,
			/// <summary>
			/// The dynamic slicer controls should be rendered in the workbook slicers pane (The whole pane is no-longer rendered with the workbook.)
			/// </summary>
			WorkbookSlicers = 0x2,
			/// <summary>
			/// All objects should rendered in all parts.
			/// </summary>
			All = (Worksheet | WorkbookSlicers)
		}



	}
}
