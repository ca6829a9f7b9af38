/*
 * Holds per-render collections that serialisers fill while writing a spreadsheet view, together
 * with the JSON shapes for a virtualized grid. The constructor and property initialisers create
 * every collection, so none starts out null. Private setters mean callers can add to the instances
 * but cannot replace them. The Json attributes leave null strings and the null attribute map out
 * of the serialised cells.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Web.UI;
using Newtonsoft.Json;
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model.Widgets;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	public class SpreadsheetViewState
	{
		public List<Comment> Comments { get; private set; }
		public List<EditableFormula> Formulae { get; private set; }
		public List<Grid> Grids { get; private set; }
		public List<Table> Tables { get; private set; }
		public List<Pager> Pagers { get; private set; }

		/// <summary>
		/// Image urls used by e.g. small multiples.
		/// </summary>
		public List<string> Images { get; private set; }

		public List<WidgetContainer> Widgets { get; private set; }
		/// <summary>
		/// Keyed by Point, so each key holds at most one link, and a duplicate key makes Add throw.
		/// </summary>
		public Dictionary<Point, Link> Links { get; private set; }

		public VirtualizedGridState VirtualizedGrid { get; private set;  } = new VirtualizedGridState();

		public SpreadsheetViewState()
		{
			Comments = new List<Comment>();
			Formulae = new List<EditableFormula>();
			Grids = new List<Grid>();
			Tables = new List<Table>();
			Pagers = new List<Pager>();
			Images = new List<string>();
			Widgets = new List<WidgetContainer>();
			Links = new Dictionary<Point, Link>();
		}
	}

	public class VirtualizedGridState
	{
		public List<VirtualizedGridViewState> Grids { get; private set; } = new List<VirtualizedGridViewState>();
	}

	/// <summary>
	/// The lower-case member names are what Json.NET writes when it serialises these types, unless
	/// other settings rename them.
	/// </summary>
	public class VirtualizedGridViewState{

		public string position { get; set; }

		public string className { get; set; }

		public List<JsRowOrColumn> rows { get; private set; } = new List<JsRowOrColumn>();

		public List<JsRowOrColumn> columns { get; private set; } = new List<JsRowOrColumn>();

		public List<JsCell> cells { get; private set; } = new List<JsCell>();

		public List<string> styles { get; private set; } = new List<string>();
	}

	public class JsRowOrColumn
	{
		public int size;
		/// <summary>
		/// Omitted from the JSON when null, rather than written out as null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string className;
	}

	public class JsCell
	{
		public int row;
		public int col;
		public int rowspan;
		public int colspan;

		/// <summary>
		/// text, html and attrs are left out of the JSON when null; vAlign has no such attribute,
		/// so a null value is written out as null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string text;

		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string html;

		public int style;

		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public Dictionary<string, string> attrs;
		public string vAlign;
	}
}
