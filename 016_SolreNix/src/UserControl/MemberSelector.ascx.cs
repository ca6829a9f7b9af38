/*
 * Hosts a member tree and a selection-type menu, and serializes the current selections and options
 * into two hidden JSON fields for client script. Connection set here goes to both the tree and the
 * menu; Hierarchy is stored on the tree. At prerender it localizes tooltips and image URLs.
 * SerialiseSelections then takes the dimensions from Report, or else the single Hierarchy, and
 * WriteMemberSelections writes one object per dimension with an entry per selection, typed by the
 * kind of item it holds. SerialiseOptions writes the permission, drill-direction, mode and slicer
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using System.Text;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class MemberSelector : TalmeVio.Web.Site.WebControls.UserControl
	{
		#region Life cycle event handlers

		/// <summary>
		/// Any is both bits together. SerialiseOptions names a mode only for exactly Member or
		/// exactly Level.
		/// </summary>
		[Flags]
		public enum SelectionModes { Member = 1, Level = 2, Any = Member | Level};

		/// <summary>
		/// AllowSelectionTypes and SingleSelectEditable keep their default false.
		/// </summary>
		public MemberSelector()
		{
			this.SingleSelect = false;
			this.AllowedSelectionMode = SelectionModes.Any;
			this.ShowAdvancedWarning = true;
			this.CustomMemberSelections = new Dictionary<string, MemberSelectionCollection>();
		}

		protected void Page_PreRender(object sender, EventArgs e)
		{
			// Fix button tooltips
			this.SetString(this.clearbutton, "title");
			this.SetString(this.clearbutton, "alt");

			this.SetString(this.exitfindbutton, "title");
			this.SetString(this.exitfindbutton, "alt");

			this.SetString(this.findbutton, "title");
			this.SetString(this.findbutton, "alt");

			this.SetString(this.findadvancedbutton, "title");
			this.SetString(this.findadvancedbutton, "alt");
			
			this.SetString(this.toggletree, "title");
			this.SetString(this.toggletree, "alt");

			this.SetString(this.togglesingleselect, "title");
			this.SetString(this.togglesingleselect, "alt");

			this.FixImageUrls(this.clearbutton, this.exitfindbutton, this.findbutton, this.findadvancedbutton, this.toggletree, this.togglesingleselect);

			// The toggle is hidden unless SingleSelectEditable is set.
			this.togglesingleselect.Visible = this.SingleSelectEditable;

			this.SerialiseSelections();
			this.SerialiseOptions();
		}

    private void SerialiseSelections()
    {
      List<Dimension> dims = null;
      if (this.Report != null)
      {
        // Report wins over Hierarchy when both are set. Dimensions with zero selections are
        // dropped; the anonymous pair only carries dim through.
        dims = this.Report.Axes.SelectMany(axis => axis.Dimensions, (axis, dim) => new {axis, dim}).Where(a => a.dim.MemberSelections.Count > 0).Select(a => a.dim).ToList();
      }
      else if (this.Hierarchy != null)
      {
        dims = new List<Dimension>();
        dims.Add(this.Hierarchy);
      }
      
      // With nothing to write, initialselections is left untouched.
      if (dims == null || dims.Count == 0)
      {
        return;
      }

      // Add the legacy data (duplicatel of the internal tree storage) as a temporary measure
      StringBuilder builder = new StringBuilder();
      string sep = "";

      builder.Append("{\"HierarchySelections\":[");
      foreach (var dim in dims)
      {
        builder.Append(sep);
        this.WriteMemberSelections(dim, builder);
        sep = ",";
      }
      // For example: {"HierarchySelections":[{...},{...}],"Options":{"SingleSelect":false}}.
      // bool.ToString gives "True" or "False", which is lowercased to a JSON literal.
      builder.Append("],\"Options\":{\"SingleSelect\":" + this.SingleSelect.ToString().ToLower() + "}}");
        this.initialselections.Value = builder.ToString();
    }

		private void WriteMemberSelections(Dimension dim, StringBuilder sb)
		{
			// Hierarchy properties are fetched once per dimension, only to get DIMENSION_TYPE.
			var props = this.DataEngine.GetHierProps(this.Connection, dim.UniqueName);

			sb.Append("{\"Hierarchy\":" + dim.UniqueName.EscapeString(true));
			sb.Append(",\"DimType\":" + props["DIMENSION_TYPE"].EscapeString(true));
			sb.Append(",\"DrillHierarchyReversed\":" + dim.DrillHierarchyReversed.ToString().ToLower());
			// This is true only when the warning is enabled and the dimension has advanced
			// selections.
			sb.Append(",\"AdvancedOptions\":" + (ShowAdvancedWarning && TalmeVio.Model.ReportExtensions.HasAdvancedSelections(dim)).ToString().ToLower());

			sb.Append(",\"MemberSelections\":[");
			string selsep = "";
      MemberSelectionCollection sels;
      // An entry in CustomMemberSelections under the hierarchy's unique name replaces the
      // dimension's own selections. A missing or null entry falls back to them.
      if (!this.CustomMemberSelections.TryGetValue(dim.UniqueName, out sels) || sels == null)
      {
        sels = dim.MemberSelections;
      }
			foreach (var sel in sels)
			{
				// Every branch must assign lvlno and seltype for the Format call. A branch that
				// leaves objType null causes the selection to be skipped.
				string objType = null;
				string uqname = null;
				string caption = null;
				int lvlno;
				int seltype;
				string lvlcap = null;
				string lvlcap2 = null;

				if (sel.Item is Member)
				{
					objType = TalmeVio.View.OlapObjectType.Member.GetObjTypeString();
					uqname = sel.Item.UniqueName;
					caption = sel.Item.Caption;
					// The level number comes from the member's own LEVEL_NUMBER property, not from
					// the selection.
					lvlno = Convert.ToInt32(this.DataEngine.GetMemberProp(this.Connection, sel.Item.UniqueName, "LEVEL_NUMBER"));
					seltype = (int)sel.SelectionType;
					this.GetLevelInfo(dim, sel, out lvlcap, out lvlcap2);
				}
				else if (sel.Item is Level)
				{
					objType = TalmeVio.View.OlapObjectType.Level.GetObjTypeString();
					uqname = sel.Item.UniqueName;
					caption = sel.Item.Caption;
					lvlno = Convert.ToInt32(this.DataEngine.GetLevelProp(this.Connection, sel.Item.UniqueName, "LEVEL_NUMBER"));
					seltype = (int)sel.SelectionType;
				}
				else if (sel.Item is Kpi)
				{
					// seltype carries the KPI part number instead of a selection type.
					objType = TalmeVio.View.OlapObjectType.Kpi.GetObjTypeString();		// There's not kpi selection type actually...
					uqname = sel.Item.UniqueName;
					caption = sel.Item.Caption;
					lvlno = -1;
					seltype = (int)((Kpi) sel.Item).Part;
				}
				else if (sel.Item is NamedSet)
				{
					objType = "NS";
					uqname = sel.Item.UniqueName;
					caption = sel.Item.Caption;
					lvlno = -1;
					seltype = (int)sel.SelectionType;
					this.GetLevelInfo(dim, sel, out lvlcap, out lvlcap2);
				}
				else if (sel.Item is MdxStringSelectionItem)
				{
					MdxStringSelectionItem mdx = (MdxStringSelectionItem) sel.Item;

					// A string variable gives MDX_S, with the MDX text as both name and caption. A
					// range variable gives MDX_R, with "sheet*address" as the name and the
					// absolute address as the caption. Any other variable leaves objType null, so
					// the selection is skipped.
					if (mdx.MdxVariable is StringVariable)
					{
						objType = "MDX_S";
						uqname = mdx.Mdx;
						caption = mdx.Mdx;
					}
					else if (mdx.MdxVariable is StringRangeVariable)
					{
						objType = "MDX_R";
						StringRangeVariable mdxrngvar = (StringRangeVariable) mdx.MdxVariable;
						uqname = mdxrngvar.WorksheetName + "*" + mdxrngvar.Address;
						caption = mdxrngvar.Range.GetAddress(true, true, true);
					}
					else
					{
						objType = null;
					}

					lvlno = -1;
					seltype = -1;
				}
				else if (sel.Item is RangeSelectionItem)
				{
					objType = "R";
					lvlno = -1;
					seltype = (int)sel.SelectionType;
					this.GetLevelInfo(dim, sel, out lvlcap, out lvlcap2);
					RangeSelectionItem rangeSel = sel.Item as RangeSelectionItem;
					// caption stays null here and is filled from sel.Item.Caption below.
					uqname = rangeSel.WorksheetName + "*" + rangeSel.Address;
				}
				else if (sel.Item is MicroChartMember)
				{
					objType = "MC";
					lvlno = -1;
					seltype = (int)sel.SelectionType;
				}
        else if (sel.Item is DimensionSlicerSelectionItem)
        {
          objType = "DS";
          lvlno = -1;
          seltype = (int)sel.SelectionType;

          this.GetLevelInfo(dim, sel, out lvlcap, out lvlcap2);

          DimensionSlicerSelectionItem dssel = sel.Item as DimensionSlicerSelectionItem;
          // A missing slicer is still written, with an empty name and the caption "#SLICER!",
          // rather than being skipped.
          if (dssel.Slicer == null)
          {
            uqname = "";
            caption = "#SLICER!";
          }
          else
          {
            uqname = dssel.Slicer.Guid.ToString();
            if (dssel.Slicer.HasUserDefinedCaption)
            {
              caption = dssel.Slicer.Caption;
            }
            else
            {
              // Without a user caption, the name comes from the first dimension on the slicer
              // report's header axis.
              caption = "Slicer - " + dssel.Slicer.Report.Axes[Axes.Header].Dimensions[0].Caption;
            }
          }
				}
				else if (sel.Item is DefaultMember)
				{
					// The level number comes from the hierarchy's DEFAULT_MEMBER. The name and
					// caption come from the item through the fallback below.
					string ddm = this.DataEngine.GetHierProp(this.Connection, dim.UniqueName, "DEFAULT_MEMBER");
					objType = "DM";
					lvlno = Convert.ToInt32(this.DataEngine.GetMemberProp(this.Connection, ddm, "LEVEL_NUMBER"));
					seltype = (int)sel.SelectionType;
					this.GetLevelInfo(dim, sel, out lvlcap, out lvlcap2);
				}
				else
				{
					objType = null;
					lvlno = -1;
					seltype = -1;
				}

				if (string.IsNullOrEmpty(objType) == false)
				{
					// The fallback applies only where a branch left the value null, as with
					// MicroChartMember, DefaultMember and the caption of R.
					uqname = uqname ?? sel.Item.UniqueName;
					caption = caption ?? sel.Item.Caption;

					// Doubled braces are literal braces. offset2, lvlcap and lvlcap2 are left out
					// when null or empty, for example:
					// ,{"un":"Sheet1*A1","cap":"A1","lvlno":-1,"seltype":2,"offset":1,"objtype":"R","lvlcap":"Year"}.
					sb.Append(String.Format("{0}{{\"un\":{1},\"cap\":{2},\"lvlno\":{3},\"seltype\":{4},\"offset\":{5}{6}{7}{8}{9}{10}}}",
						selsep,
						uqname.EscapeString(true),
						caption.EscapeString(true),
						lvlno,
						seltype,
						sel.Offset.Value.ToString(),
						sel.Offset2 == null ? "" : ",\"offset2\":" + sel.Offset2.Value.ToString(),
						",\"objtype\":\"" + objType + "\"",
						String.IsNullOrEmpty(lvlcap) ? "" : ",\"lvlcap\":" + lvlcap.EscapeString(true),
						String.IsNullOrEmpty(lvlcap2) ? "" : ",\"lvlcap2\":" + lvlcap2.EscapeString(true)
						)
					);
					// The separator is set only after an entry is written, so skipped items leave
					// no stray comma.
					selsep = ",";
				}
			}
			sb.Append("]}");
		}

		/// <summary>
		/// Only Range and RangeBetweenLevels get captions: lvlcap from Offset, and lvlcap2 from
		/// Offset2 for RangeBetweenLevels only. Other types return two nulls, which the JSON omits.
		/// </summary>
		private void GetLevelInfo(Dimension dim, MemberSelection sel, out string lvlcap, out string lvlcap2)
		{
			lvlcap = lvlcap2 = null;

			if (sel.SelectionType == MemberSelectionType.Range ||
				  sel.SelectionType == MemberSelectionType.RangeBetweenLevels)
			{
				lvlcap = this.DataEngine.GetLevelProp(this.Connection, dim.UniqueName, sel.Offset.Value, "LEVEL_CAPTION");

				if (sel.SelectionType == MemberSelectionType.RangeBetweenLevels)
				{
					lvlcap2 = this.DataEngine.GetLevelProp(this.Connection, dim.UniqueName, sel.Offset2.Value, "LEVEL_CAPTION");
				}
			}
		}

		private void SerialiseOptions()
		{
			// For example:
			// {"AllowSelectionTypes":false,"DrillHierarchyReversed":true,"AllowedSelectionMode":"level"}.
			string options = "{\"AllowSelectionTypes\":" + this.AllowSelectionTypes.ToString().ToLower();

			if (this.Hierarchy != null)
			{
				options += ",\"DrillHierarchyReversed\":" + this.Hierarchy.DrillHierarchyReversed.ToString().ToLower();
			}

			string mode;
			switch (this.AllowedSelectionMode)
			{
				case SelectionModes.Member : mode = "member"; break;
				case SelectionModes.Level : mode = "level"; break;
				// Any, and any other combination of flags, adds no AllowedSelectionMode key.
				case SelectionModes.Any :
				default : mode = null; break;
			}

			if (mode != null)
			{
				options += ",\"AllowedSelectionMode\":\"" + mode + "\"";
			}

			if (this.BookAndSlicer != null)
			{
				options += ",\"Slicer\":{\"tabid\":\"" + BookAndSlicer.Item1.ToString() + "\",\"slicerid\":\"" + BookAndSlicer.Item2.ToString() + "\"}";
			}

			options += "}";
			this.options.Value = options;
		}
		#endregion

		#region Properties for subcontrols

		public Connection Connection 
		{ 
			get { return this.MemberTree.Connection; }
			// The setter fans out to the tree and the menu, but the getter reads only the tree.
			set { this.MemberTree.Connection = value; this.seltype.Connection = value; }
		}

		public Dimension Hierarchy
		{
			get { return this.MemberTree.Hierarchy; }
			set { this.MemberTree.Hierarchy = value; }
		}

		public Report Report { get; set; }
		#endregion

		#region Properties

		public bool AllowSelectionTypes { get; set; }
		public MemberTree MemberTree
		{
			get { return this.tree; }
		}

    public bool SingleSelect { get; set; }
    public bool SingleSelectEditable { get; set; }
		public SelectionModes AllowedSelectionMode { get; set; }
		public bool ShowAdvancedWarning { get; set; }

		/// <summary>
		/// The dictionary is created in the constructor; callers add entries to it rather than
		/// replacing it.
		/// </summary>
		public Dictionary<string, MemberSelectionCollection> CustomMemberSelections { get; private set; }
		public Tuple<Guid, Guid> BookAndSlicer { get; set; }
		#endregion
	}
}
