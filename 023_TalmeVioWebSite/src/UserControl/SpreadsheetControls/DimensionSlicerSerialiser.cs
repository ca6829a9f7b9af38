/*
 * Builds the HTML for one dimension slicer floating on a spreadsheet page, picking the layout
 * (select list, drop-down tree, member buttons, date box, member selector or slider) from the
 * slicer's type. Render does this only when WriteInteractiveElements is set and the slicer is
 * visible. It first sets TitleHeightInPx and copies the workbook slicer collection's shared width
 * or height onto the slicer, then builds the picker, positions it and adds it to Controls before
 * the base render writes the output. Every picker starts from CreateOuterDiv and, when a title is
 * shown, CreateTitle. Heights below the title subtract TitleHeightInPx, so MeasureTitle must run
 * before any picker is built.
 */
using System;
using System.Globalization;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.View.DimensionSlice;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Mvc.Model;
using System.Drawing;
using TalmeVio.Model;
using System.Collections.ObjectModel;
using System.Web;
using TalmeVio.Resources;
using TalmeVio.Web.Mvc.View.DimensionSlicers;
using DimensionSliceBuilder = TalmeVio.Web.Mvc.View.DimensionSlicers.DimensionSliceBuilder;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	/// <summary>
	/// Supplies the slicer to the base serialiser as its floating object and adds the picker markup
	/// to the control tree during Render.
	/// </summary>
	public class DimensionSlicerSerialiser : FloatingObjectSerialiser
	{
		#region Private constants
		private const int ButtonMargin = 2;
		#endregion // Private constants

		#region Private properties
		/// <summary>
		/// ButtonPadding's values are subtracted in left/right and top/bottom pairs from button
		/// pixel sizes. HtmlSelectIndent repeats char 160, the non-breaking space, so browsers keep
		/// indents inside option text instead of collapsing them. _sliderimgSizeTypes yields one
		/// slider button per entry, and _imgSizeSuffixes is indexed by the size class that
		/// TableUIHelper returns.
		/// </summary>
		static DimensionSlicerSerialiser()
		{
			DimensionSlicerSerialiser.ButtonPadding = new Padding(3, 3, 0, 3);
			DimensionSlicerSerialiser.HtmlSelectIndent = (((char)160).ToString()).Repeat(3);
			_imgSizeSuffixes = new string[] { "16", "24", "32", "48" };
			_sliderimgSizeTypes = new string[] { "first", "prev", "play", "next", "last" };
		}
		#endregion // Private properties

		#region Private Members
		private WebSheet m_Sheet;
		/// <summary>
		/// The slicer being rendered. Its Width or Height may be overwritten in Render to match the
		/// workbook slicer collection.
		/// </summary>
		private Mvc.Model.DimensionSlicer m_Slicer;
		/// <summary>
		/// Null when the book holds no workbook slicer under this slicer's Guid. Render and
		/// CreateSliderPicker both branch on that.
		/// </summary>
		private Mvc.Model.WorkbookDimensionSlicer m_BookSlicer;
		private int m_SlicerIndex;
		private bool m_WriteInteractiveElements;
		public static Padding ButtonPadding;
		private static string HtmlSelectIndent;
		bool IsIE7;
		/// <summary>
		/// Set once per slicer in the constructor and read only by FixUniqueName.
		/// </summary>
		bool ReplaceNullUniqueNameWithBlank;
		static string[] _imgSizeSuffixes;
		static string[] _sliderimgSizeTypes;
		/// <summary>
		/// Pixel offsets subtracted from the slider height: stdoffset without a workbook slicer,
		/// wboffset with one, plus titleoffset when the title is shown.
		/// </summary>
		private const int stdoffset = 54;
		private const int wboffset = 60;
		private const int titleoffset = 32;

		public bool WriteInteractiveElements
		{
			get { return m_WriteInteractiveElements; }
			set { m_WriteInteractiveElements = value; }
		}
		#endregion // Private Members

		#region Protected Overrides
		/// <summary>
		/// Defaults to 23 px. MeasureTitle raises it for large title fonts, and the title div, the
		/// list heights and ControlsContainerHeight all use the same value, so the layout stays
		/// aligned.
		/// </summary>
		private int TitleHeightInPx = 23;

		/// <summary>
		/// Reads the current request's browser, so an HTTP context must exist at construction. The
		/// explicit cast of the book's slicer entry throws if it is another type, while a null
		/// entry passes through as null.
		/// </summary>
		public DimensionSlicerSerialiser(WebBook Book, WebSheet Sheet, int Zoom, Mvc.Model.DimensionSlicer Slicer, int SlicerIndex) : base(Book, Zoom)
		{
			this.m_Sheet = Sheet;
			this.m_Slicer = Slicer;
			this.m_SlicerIndex = SlicerIndex;
			this.IsIE7 = Browser.IsIE7(this.Context.Request.Browser);
			this.ReplaceNullUniqueNameWithBlank = TalmeVio.Web.Mvc.View.DimensionSlicers.HtmlViewExtensions.RequiresNullUniqueNameReplacement(Slicer);
			this.m_BookSlicer = (Mvc.Model.WorkbookDimensionSlicer)Book.DimensionSlicers[Slicer.Guid];
		}

		/// <summary>
		/// Returns the name unchanged unless replacement is required and the name is null; then it
		/// returns the placeholder "__XL3_BLANK__". Only values written into markup go through
		/// here, while selection checks compare the raw Member.UniqueName.
		/// </summary>
		string FixUniqueName(string un)
		{
			if(!ReplaceNullUniqueNameWithBlank || un != null)
			{
				return un;
			}
			
			return "__XL3_BLANK__";
		}

		protected override IFloatingWebObject FloatingObject { get { return m_Slicer; } }

		/// <summary>
		/// base.Render runs in every case, so a hidden or non-interactive slicer gets only the base
		/// output. An unknown slicer type throws NotImplementedException before anything is added.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if (WriteInteractiveElements && m_Slicer.Visible)
			{
				MeasureTitle();
				Mvc.Model.WorkbookDimensionSlicerCollection SlicerCol = (Mvc.Model.WorkbookDimensionSlicerCollection)Book.DimensionSlicers;
				// The DPI is set before SizeWithoutAdornments is read, so the shared size is
				// computed for this book's screen.
				SlicerCol.SetDpi(Book.WindowInfo.Dpi);
				
				if(m_BookSlicer != null)
				{
					Size slicerSize = SlicerCol.SizeWithoutAdornments;
					// With vertical flow, all slicers share the collection's width; otherwise they
					// share its height. The other dimension keeps the slicer's own value.
					if(Book.DimensionSlicers.FlowDirection == Directions.Vertical)
					{
						m_Slicer.Width = slicerSize.Width;
					}
					else
					{
						m_Slicer.Height = slicerSize.Height;
					}
				}
				
				HtmlControl Control;
				switch (m_Slicer.SlicerType)
				{
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.ComboBox:
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.DropDownList:
						Control = CreateComboPicker();
						break;
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.DropDownTree:
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.ComboTree:
						Control = CreateTreePicker();
						break;
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.Buttons:
						Control = CreateMemberButtonPicker();
						break;
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.Listbox:
						Control = CreateListboxPicker();
						break;
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.Date:
						Control = CreateDatePicker();
						break;
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.MemberSelector:
						Control = CreateMemberSelectorPicker();
						break;
					case TalmeVio.Model.DimensionSlicer.DimensionSlicerType.Slider:
						Control = CreateSliderPicker();
						break;
					default:
						throw new NotImplementedException();
				}

				// Positioning attributes are applied to the finished picker before it joins the
				// control tree.
				AddPositionAttributes(Control);

				Controls.Add(Control);
			}

			base.Render(writer);
		}

		/// <summary>
		/// Leaves the 23 px default when there is no title or the font is 10 points or smaller. For
		/// example, if PointToPixel returns 16 for a 12-point font, the height becomes ceil(16 +
		/// 10) = 26.
		/// </summary>
		private void MeasureTitle()
		{
			if (!m_Slicer.ShowTitle)
				return;

			CellFormat ToolTipFormat = Book.GridFormats.GetDimensionSlicerHighlight(m_Slicer.Name).TitleFormat;

			if (ToolTipFormat.FontSize > 10)
			{
				TitleHeightInPx =(int)Math.Ceiling(Book.WindowInfo.PointToPixel(ToolTipFormat.FontSize) + 10);
			}
		}

		/// <summary>
		/// The outer div carries the slicer index and Guid as attributes. Its name attribute is the
		/// slicer name only when a highlight exists for that name; otherwise it is empty.
		/// </summary>
		private HtmlGenericControl CreateOuterDiv()
		{
			var OuterDiv = new HtmlGenericControl("div");

			OuterDiv.Attributes["dimensionslicerid"] = m_SlicerIndex.ToString();
			OuterDiv.Attributes["guid"] = m_Slicer.Guid.ToString();

			AddClass(OuterDiv, "borderbox");

			string nameToUse = !string.IsNullOrEmpty(m_Slicer.Name) && Book.GridFormats.DimensionSlicerHighlights.Exists(high => high.SlicerName == m_Slicer.Name) ? m_Slicer.Name : "";
			OuterDiv.Attributes["name"] = nameToUse;


			TalmeVio.Model.WorkbookDimensionSlicer bookSlicer = Book.DimensionSlicers[m_Slicer.Guid];
			if(bookSlicer != null)
			{
				// In the copied margin, the bottom is zeroed for horizontal flow and the right for
				// vertical flow; the other sides keep the workbook slicer's margin.
				Margin useMargin = new Margin(bookSlicer.Margin);
				if(Book.DimensionSlicers.FlowDirection == Directions.Horizontal)
				{
					useMargin.Bottom = 0;
				}
				else
				{
					useMargin.Right = 0;
				}
				OuterDiv.WriteMargin(useMargin);
			}
			
			return OuterDiv;
		}

		/// <summary>
		/// The title text comes from DimensionSliceBuilder and its CSS from the highlight's title
		/// format. The height is forced to TitleHeightInPx so the subtractions elsewhere match what
		/// is drawn.
		/// </summary>
		private HtmlGenericControl CreateTitle()
		{
			HtmlGenericControl Wrapper = new HtmlGenericControl("div");
			AddClass(Wrapper, "title borderbox");

			HtmlGenericControl Title = new HtmlGenericControl("div");
			AddClass(Title, "titlelabel");
			Wrapper.Controls.Add(Title);

			DimensionSliceBuilder Builder = new DimensionSliceBuilder(m_Slicer, null, Book);
			Title.InnerText = Builder.GetTitle();

			CellFormat TitleCellFormat = Book.GridFormats.GetDimensionSlicerHighlight(m_Slicer.Name).TitleFormat;
			CssWriter Writer = new CssWriter();
			Writer.WriteCss(TitleCellFormat, Wrapper.Style);

			Wrapper.Style["height"] = TitleHeightInPx.ToString(CultureInfo.InvariantCulture) + "px";

			return Wrapper;
		}

		/// <summary>
		/// Children are added in a fixed order: title, selected-caption box, optional search,
		/// hidden tree list, then optional OK/Cancel panel. The width has a floor of 230 px: a 100
		/// pt slicer at a ratio of 1.333 gives 133, so 230 is used, while 200 pt gives about 267.
		/// </summary>
		private HtmlControl CreateTreePicker()
		{
			HtmlGenericControl OuterDiv = CreateOuterDiv();
			AddClass(OuterDiv, "dimslicetree label");

			if (m_Slicer.ShowTitle)
			{
				HtmlGenericControl Title = CreateTitle();
				OuterDiv.Controls.Add(Title);
			}

			//Get the width for use in controls below tree...
			float iWidth = Math.Max(FloatingObject.Width * Book.WindowInfo.PointToPixelRatio, 230);

			HtmlGenericControl Selected = CreateTreeSelectedItem();
			OuterDiv.Controls.Add(Selected);

			// Search is added only when the slicer asks for it and the builder reports that its
			// data can support it.
			if (m_Slicer.InPlaceSearch && DimensionSliceBuilder.QueryCanHaveInPlaceSearch(m_Slicer))
			{
				HtmlGenericControl Search = CreateTreeSearch(iWidth);
				OuterDiv.Controls.Add(Search);
			}

			HtmlGenericControl Treeview = CreateTreeTreeview(iWidth);
			OuterDiv.Controls.Add(Treeview);

			if(m_Slicer.MultiSelect)
			{
				HtmlGenericControl Buttons = CreateTreeOKCancelButtons(iWidth);
				OuterDiv.Controls.Add(Buttons);
			}

			if (IsIE7)
			{
				OuterDiv.Style["background-color"] = "#FFFFFF";
				Treeview.Style["background-color"] = "#FFFFFF";
			}

			return OuterDiv;
		}

		/// <summary>
		/// Starts hidden. The text box is 34 px narrower than the panel, leaving room for the 26 px
		/// button; for example, a 230 px panel gives a 196 px box.
		/// </summary>
		private HtmlGenericControl CreateTreeSearch(float DropDownWidth)
		{
			HtmlGenericControl SearchDiv = new HtmlGenericControl("div");
			AddClass(SearchDiv, "treesearch");
			SearchDiv.Style["display"] = "none";
			SearchDiv.Style["width"] = DropDownWidth.ToString("0") + "px";

			HtmlInputText SearchText = new HtmlInputText();
			AddClass(SearchText, "treesearchtext");
			SearchText.Style["width"] = (DropDownWidth - 34).ToString("0") + "px";
			SearchDiv.Controls.Add(SearchText);

			HtmlButton SearchButton = new HtmlButton();
			AddClass(SearchButton, "treesearchbutton");
			SearchButton.Style["width"] = 26.ToString("0") + "px";
			SearchButton.Attributes.Add("type", "button");

			HtmlImage ButtonImage = new HtmlImage();
			ButtonImage.Src = Path.CombinePath(ApplicationUrl, "Images/Find.gif");
			SearchButton.Controls.Add(ButtonImage);
			SearchDiv.Controls.Add(SearchButton);

			HtmlGenericControl Results = new HtmlGenericControl("div");
			AddClass(Results, "treesearchresults");
			Results.Style["display"] = "none";

			SearchDiv.Style["width"] = DropDownWidth.ToString("0") + "px";

			HtmlGenericControl ResultsTitle = new HtmlGenericControl("div");
			AddClass(ResultsTitle, "treesearchresultstitle label");
			Results.Controls.Add(ResultsTitle);
			HtmlImage ClosingImage = new HtmlImage();
			ClosingImage.Src = Path.CombinePath(ApplicationUrl, "Images/CloseTab.gif");
			AddClass(ClosingImage, "treesearchresultsclose");
			ResultsTitle.Controls.Add(new LiteralControl(TextResources.GetString("searchResults")));
			ResultsTitle.Controls.Add(ClosingImage);
			
			// Size 2 makes the select draw as a fixed 280 px list box rather than a drop-down.
			// Multiple selection follows the slicer's MultiSelect.
			HtmlSelect ResultsList = new HtmlSelect();
			AddClass(ResultsList, "treesearchresultslist");
			ResultsList.Style["height"] = "280px";
			ResultsList.Size = 2;

			if(m_Slicer.MultiSelect)
			{
				ResultsList.Multiple = true;
			}
			Results.Controls.Add(ResultsList);
			SearchDiv.Controls.Add(Results);

			return SearchDiv;
		}
		
		/// <summary>
		/// The markup is built as a raw string, so the caption is attribute-encoded for the title
		/// tooltip and HTML-encoded for the visible text. The icon class switches to DDImgDisabled
		/// when the slicer is disabled.
		/// </summary>
		private HtmlGenericControl CreateTreeSelectedItem()
		{
			HtmlGenericControl SelectedString = new HtmlGenericControl("div");
			AddClass(SelectedString, "treeitem");

			string caption = GetSelectedMembersCaption();

			string tag = "<div class=\"" + (m_Slicer.Enabled ? "DDImg" : "DDImgDisabled") + "\" ></div>" +
			             "<div class=\"treetextcontainer\"><div class=\"treetextaligner\"><div class=\"treetext\" title=\"" +
			             HttpUtility.HtmlAttributeEncode(caption) +
			             "\">" +
			             HttpUtility.HtmlEncode(caption) + "</div></div></div>";

			SelectedString.InnerHtml = tag;

			return SelectedString;
		}

		private HtmlGenericControl CreateTreeTreeview(float DropDownWidth)
		{
			HtmlGenericControl TreeViewList = new HtmlGenericControl("ul");
			TreeViewList.Style["width"] = DropDownWidth.ToString("0") + "px";
			TreeViewList.Style["height"] = "300px";
			TreeViewList.Style["display"] = "none";

			// A format template with a {0} slot for an image file name. AddNodes either passes it
			// on unfilled or fills it with Member.gif.
			string StandardImage = "<img src=\"" + Path.CombinePath(ApplicationUrl, "Images/{0}") + "\" />";

			// Null start and count are passed straight through to the Treeview node builders.
			AddNodes(TreeViewList, StandardImage, null, null);
			
			return TreeViewList;
		}

		/// <summary>
		/// Hidden at first. Cancel is added before OK, so it comes first in the markup.
		/// </summary>
		private HtmlGenericControl CreateTreeOKCancelButtons(float DropDownWidth)
		{
			HtmlGenericControl ButtonsPanel = new HtmlGenericControl("div");
			AddClass(ButtonsPanel, "treechkbuttons");
			ButtonsPanel.Style["width"] = DropDownWidth.ToString("0") + "px";
			ButtonsPanel.Style["display"] = "none";

			HtmlInputButton CancelButton = new HtmlInputButton();
			CancelButton.Value = "Cancel";
			AddClass(CancelButton, "xl3button cancel");

			HtmlInputButton OkButton = new HtmlInputButton();
			OkButton.Value = "OK";
			AddClass(OkButton, "xl3button ok");

			ButtonsPanel.Controls.Add(CancelButton);
			ButtonsPanel.Controls.Add(OkButton);

			return ButtonsPanel;
		}

		/// <summary>
		/// True for cube data sources or a depth-column tree layout. In those cases the tree is
		/// built from retrieved members instead of value or tree nodes.
		/// </summary>
		public static bool UseRetrievedMembers(Mvc.Model.DimensionSlicer slicer)
		{
			return slicer.DataSourceType == DataSourceTypes.Cube || slicer.TreeTableLayout == TalmeVio.Model.DimensionSlicer.TreeTableLayouts.DepthColumn;
		}

		/// <summary>
		/// Picks one of three node builders: member nodes, then tabular value nodes when
		/// CanUseTabularTree is set, and otherwise plain tree nodes, which get the image template
		/// filled with Member.gif here.
		/// </summary>
		private void AddNodes(HtmlGenericControl tree, string imageTag, int? start, int? count)
		{
			if (UseRetrievedMembers(m_Slicer))
			{
				Treeview.AddMemberNodes(DataEngine, tree, imageTag, m_Slicer, start, count);
			}
			else
			{
				if (m_Slicer.CanUseTabularTree)
				{
					Treeview.AddValueNodes(DataEngine, tree, imageTag, m_Slicer, start, count);
				}
				else
				{
					imageTag = string.Format(imageTag, "Member.gif");
					Treeview.AddTreeNodes(m_Slicer, tree, imageTag, start, count);
				}
			}
		}

		/// <summary>
		/// A non-empty override always wins. Otherwise the selected captions are joined with ", ",
		/// so North and South give "North, South", and no selection gives an empty string.
		/// </summary>
		private string GetSelectedMembersCaption()
		{
			if (string.IsNullOrEmpty(m_Slicer.MembersSelectedCaptionOverride))
			{
				if (m_Slicer.MembersSelectedCaptions.Count > 0)
				{
					return string.Join(", ", m_Slicer.MembersSelectedCaptions);
				}

				return "";
			}

			return m_Slicer.MembersSelectedCaptionOverride;
		}

		/// <summary>
		/// With a title, the list height is the base Size height minus the title and 2 px: 150 − 23
		/// − 2 gives 125px. Without a title, it fills the div.
		/// </summary>
		private HtmlGenericControl CreateMemberButtonPicker()
		{
			HtmlGenericControl OuterDiv = CreateOuterDiv();
			AddClass(OuterDiv, "dimslice dimslicebutton label");

			HtmlGenericControl ButtonList = new HtmlGenericControl("ul");
			AddClass(ButtonList, "buttons borderbox");

			if (m_Slicer.ShowTitle)
			{
				HtmlGenericControl Title = CreateTitle();
				OuterDiv.Controls.Add(Title);
				ButtonList.Style["height"] = ((float)(Size.Height - TitleHeightInPx) - 2).ToString("0", CultureInfo.InvariantCulture) + "px";
			}
			else
			{
				ButtonList.Style["height"] = "100%";
			}

			bool IsDashboard = m_Sheet != null && m_Sheet.IsDashboard;
			// Only dashboard sheets give every button the fixed width from GetButtonSize. The
			// empty size is never read otherwise.
			Size ButtonSize = IsDashboard ? GetButtonSize(m_Slicer) : System.Drawing.Size.Empty;
			ReadOnlyCollection<string> MembersSelected = m_Slicer.MembersSelected;

			foreach (MemberInfo Member in m_Slicer.RetrievedMembers)
			{
				HtmlGenericControl ListItem = new HtmlGenericControl("li");
				ListItem.Attributes["class"] = "button ui-corner-all borderbox";
				ListItem.Attributes["un"] = FixUniqueName(Member.UniqueName);
				ListItem.Attributes["title"] = Member.Caption;

				// A disabled slicer greys every button with inline styles. Members that the
				// builder reports as disabled get the buttondisabled class as well.
				if (!m_Slicer.Enabled)
				{
					ListItem.Style["background-color"] = "#ffffff";
					ListItem.Style["color"] = "#8d8d8d";
					ListItem.Style["cursor"] = "auto";
				}

				if ((IsDashboard))
				{
					ListItem.Style["width"] = ButtonSize.Width.ToString(CultureInfo.InvariantCulture) + "px";
				}

				if (!DimensionSliceBuilder.IsEnabled(Member))
				{
					ListItem.Attributes["class"] += " buttondisabled";
				}

				HtmlGenericControl ButtonDiv = new HtmlGenericControl("div");
				ButtonDiv.Attributes["class"] = "buttontable";

				HtmlGenericControl ButtonLabel = new HtmlGenericControl("div");
				ButtonLabel.Attributes["class"] = "buttontext";
				ButtonLabel.InnerText = Member.Caption;
				ButtonDiv.Controls.Add(ButtonLabel);

				// When IsIE7 is set, the button's point size is converted to whole pixels, padding
				// is subtracted, and line-height equals height, so the text centres vertically.
				if (IsIE7)
				{
					int width = ((int)((m_Slicer.ButtonSize.Width) * (Book.WindowInfo.PointToPixelRatio)) - (ButtonPadding.Left + ButtonPadding.Right));

					int height = ((int)((m_Slicer.ButtonSize.Height) * (Book.WindowInfo.PointToPixelRatio)) - (ButtonPadding.Top + ButtonPadding.Bottom));

					ListItem.Style["width"] = width.ToString() + "px";
					ListItem.Style["height"] = height.ToString() + "px";
					ListItem.Style["line-height"] = height.ToString() + "px";
				}

				// Selection is matched on the raw unique name, not the FixUniqueName form written
				// into the un attribute.
				if (MembersSelected.Contains(Member.UniqueName))
				{
					ListItem.Attributes["selected"] = "true";
					AddClass(ListItem, "dimsliceselected");

					// set selected button style
					if (IsIE7)
					{
						DimensionSlicerHighlight Highlight = Book.GridFormats.DimensionSlicerHighlights[m_Slicer];
						if (Highlight != null && Highlight.ButtonSelectedFormat != null)
						{
							ListItem.Style["color"] = ColorTranslator.ToHtml(Highlight.ButtonSelectedFormat.ForeColor);
							ListItem.Style["background-color"] = ColorTranslator.ToHtml(Highlight.ButtonSelectedFormat.BackColor);
						}
					}
				}
				
				ListItem.Controls.Add(ButtonDiv);

				ButtonList.Controls.Add(ListItem);
			}

			OuterDiv.Controls.Add(ButtonList);

			return OuterDiv;
		}

		private Size GetButtonSize(TalmeVio.Model.DimensionSlicer buttonSlicer)
		{
			return GetButtonSize(Book, buttonSlicer);
		}

		/// <summary>
		/// Point sizes are converted to pixels and truncated. When the button is wider than the
		/// slicer, the width becomes the slicer's pixel width minus the horizontal padding and
		/// another 20 px, while the height stays unchanged.
		/// </summary>
		public static Size GetButtonSize(WebBook book, TalmeVio.Model.DimensionSlicer buttonSlicer)
		{
			int width = (int)book.WindowInfo.PointToPixel((float)buttonSlicer.ButtonSize.Width);
			int height = (int)book.WindowInfo.PointToPixel((float)buttonSlicer.ButtonSize.Height);

			// Adjust for sizes less than the auto and xxsmall size settings.
			if (buttonSlicer.ButtonSize.Width > buttonSlicer.Width)
			{
				width = ((int) book.WindowInfo.PointToPixel(buttonSlicer.Width))-(ButtonPadding.Left + ButtonPadding.Right);
				width -= 20;
			}

			return new Size(width, height);
		}

		/// <summary>
		/// A single-row select. Its wrapper's border is removed.
		/// </summary>
		private HtmlControl CreateComboPicker()
		{
			HtmlSelect MyHtmlSelect;
			HtmlGenericControl Picker = CreateSelectPicker(false, m_Slicer.MultiSelect, out MyHtmlSelect);

			AddClass(Picker, "dimslice");
			Picker.Style["border"] = "0px";

			return Picker;
		}

		/// <summary>
		/// A multi-row list box that keeps the label styling.
		/// </summary>
		private HtmlControl CreateListboxPicker()
		{
			HtmlSelect MyHtmlSelect;
			HtmlGenericControl Picker = CreateSelectPicker(true, m_Slicer.MultiSelect, out MyHtmlSelect);

			AddClass(Picker, "dimslice label");

			return Picker;
		}

		/// <summary>
		/// Size 2 turns the select into a list box. Its height is the slicer's pixel height minus
		/// the title: 100 pt × 1.333 − 23 gives "110px".
		/// </summary>
		private HtmlGenericControl CreateSelectPicker(bool MultiRow, bool MultiSelect, out HtmlSelect select)
		{
			HtmlGenericControl OuterDiv = CreateOuterDiv();

			if (m_Slicer.ShowTitle)
			{
				HtmlGenericControl Title = CreateTitle();
				OuterDiv.Controls.Add(Title);
			}

			select = new HtmlSelect();
			select.Style["width"] = "100%";
			AddClass(select, "label");
			
			if (MultiRow)
			{
				select.Attributes["size"] = "2";
			}
			if (MultiSelect)
			{
				select.Attributes["multiple"] = "multiple";
			}
			int titleOffset = (m_Slicer.ShowTitle ? TitleHeightInPx : 0);
			select.Style["height"] = (FloatingObject.Height * Book.WindowInfo.PointToPixelRatio - titleOffset).ToString("0") + "px";
			bool IncludeListItems = true;
			if (!m_Slicer.Enabled)
			{
				select.Disabled = true;

				// A disabled single-row select is written with no options at all. A disabled list
				// box keeps its items but cannot be used.
				if (!MultiRow)
				{
					IncludeListItems = false;
				}
			}

			if (IncludeListItems)
			{
				bool DoneSelection = false;
				ReadOnlyCollection<string> sellist = m_Slicer.MembersSelected;
				foreach (MemberInfo Member in m_Slicer.RetrievedMembers)
				{
					// Negative level numbers are clamped to 0, so each level adds three
					// non-breaking spaces. Spaces in captions also become char 160, so the browser
					// keeps them inside option text.
					int indentCount = Math.Max(0, Member.LevelNumber);
					ListItem Item = new ListItem((m_Slicer.IndentMembers ? HtmlSelectIndent.Repeat(indentCount) : "") + Member.Caption.Replace(' ', (char)160), FixUniqueName(Member.UniqueName));

					// After the first match, a single-select list stops checking, so only one
					// option is ever marked selected. A multi-select list marks every member that
					// is in the selection.
					if (MultiSelect || !DoneSelection)
					{
						if (sellist.Contains(Member.UniqueName))
						{
							Item.Selected = true;
							DoneSelection = true;
						}
					}

					select.Items.Add(Item);
				}
			}

			OuterDiv.Controls.Add(select);

			return OuterDiv;
		}

		private HtmlControl CreateDatePicker()
		{
			HtmlGenericControl OuterDiv = CreateOuterDiv();
			AddClass(OuterDiv, "dimslicedate");

			if (m_Slicer.ShowTitle)
			{
				HtmlGenericControl Title = CreateTitle();
				OuterDiv.Controls.Add(Title);
			}

			HtmlInputText Text = new HtmlInputText();

			if (!m_Slicer.Enabled)
			{
				Text.Disabled = true;
			}

			// The first selected member is parsed as a date, or today is used when nothing is
			// selected. It is then formatted with the book culture's short date pattern.
			DateTime CurrentDate = m_Slicer.MembersSelected.Count == 0 ? DateTime.Today : DimensionSliceBuilder.GetDate(m_Slicer.MembersSelected[0]);

			Text.Value = CurrentDate.ToString(Book.CurrentCulture.DateTimeFormat.ShortDatePattern, Book.CurrentCulture);

			AddClass(Text, "xl3-datetextbox borderbox");
			Text.Style["width"] = Size.Width.ToString("0") + "px";
			Text.Style["height"] = this.ControlsContainerHeight;

			OuterDiv.Controls.Add(Text);

			return OuterDiv;
		}

		private HtmlControl CreateMemberSelectorPicker()
		{
			HtmlGenericControl OuterDiv = CreateOuterDiv();
			AddClass(OuterDiv, "dimslice");

			OuterDiv.Style["overflow"] = "hidden";

			if (m_Slicer.ShowTitle)
			{
				HtmlGenericControl Title = CreateTitle();
				OuterDiv.Controls.Add(Title);
			}

			// The text box is 38 px narrower than the slicer to leave room for the "..." button
			// beside it. Both share ControlsContainerHeight.
			float wdth = FloatingObject.Width * Book.WindowInfo.PointToPixelRatio;

			HtmlGenericControl Text = new HtmlGenericControl("div");
			AddClass(Text, "label memseltxt borderbox");
			Text.Style["width"] = (wdth - 38).ToString("0", CultureInfo.InvariantCulture) + "px";
			Text.InnerText = GetSelectedMembersCaption();

			HtmlInputButton Button = new HtmlInputButton();

			if (!m_Slicer.Enabled)
			{
				Button.Disabled = true;
			}

			Button.Value = "...";
			AddClass(Button, "label ellipsis memselbtn");

			Text.Style["height"] = Button.Style["height"] = this.ControlsContainerHeight;

			OuterDiv.Controls.Add(Text);
			OuterDiv.Controls.Add(Button);

			return OuterDiv;
		}

		private HtmlControl CreateSliderPicker()
		{
			HtmlGenericControl OuterDiv = CreateOuterDiv();
			AddClass(OuterDiv, "dimslice dimsliceslider borderbox");

			OuterDiv.Style["overflow"] = "hidden";

			if (m_Slicer.ShowTitle)
			{
				HtmlGenericControl Title = CreateTitle();
				OuterDiv.Controls.Add(Title);
			}

			HtmlGenericControl Controls = new HtmlGenericControl("div");
			Controls.Attributes["class"] = "dimsliceslider-ctrls borderbox";

			Controls.Style["height"] = ControlsContainerHeight;

			// Each of the five buttons gets a fifth of the pixel width, truncated and then reduced
			// by 4: 200 pt × 1.333 / 5 gives 53, so 49.
			int butw = (int)((((m_Slicer.Width)* Book.WindowInfo.PointToPixelRatio) / _sliderimgSizeTypes.Length)) - 4;

			int master_offset = m_BookSlicer == null ? stdoffset : wboffset;
			master_offset += (m_Slicer.ShowTitle ? titleoffset : 0);
			
			// With no workbook slicer and no title, 80 pt gives 106.67 − 54, truncated to 52 px. A
			// workbook slicer adds 6 px to the offset and a title adds 32.
			int buth = (int)((m_Slicer.Height * Book.WindowInfo.PointToPixelRatio) - master_offset);

			HtmlGenericControl Slider = new HtmlGenericControl("div");
			AddClass(Slider, "slider");
			Controls.Controls.Add(Slider);

			HtmlGenericControl Label = new HtmlGenericControl("label");
			AddClass(Label, "sliderlabel");
			Label.InnerText = GetSelectedMembersCaption();
			Controls.Controls.Add(Label);
			
			// The size class is taken from the button size shrunk by 2 px each way. It picks the
			// icon suffix, giving names like navplay24.png.
			string imgsize = _imgSizeSuffixes[TableUIHelper.GetButtonSize(new Size(butw - 2, buth - 2))];

			for (int i = 0; i < _sliderimgSizeTypes.Length; i++)
			{
				HtmlButton Button = new HtmlButton();
				AddClass(Button, "sliderbutton");
				Button.Attributes["style"] = "height:" + buth.ToString("0", CultureInfo.InvariantCulture) + "px";

				Button.InnerHtml = "<img src=\"" + Path.CombinePath(ApplicationUrl, "Images/Nav/nav" +
					_sliderimgSizeTypes[i] + imgsize + (Button.Disabled ? "_d" : "") + ".png" ) + "\" />";

				Controls.Controls.Add(Button);
			}

			OuterDiv.Controls.Add(Controls);

			return OuterDiv;
		}

		/// <summary>
		/// With a title, this is the slicer's pixel height minus TitleHeightInPx, rounded to a
		/// whole pixel. Without one, it is 100%.
		/// </summary>
		private string ControlsContainerHeight
		{
			get
			{
				return (m_Slicer.ShowTitle ? (m_Slicer.Height * Book.WindowInfo.PointToPixelRatio - TitleHeightInPx).ToString("0") + "px" : "100%");
			}
		}

		#endregion // Protected Overrides

		#region Private Methods
		/// <summary>
		/// Appends the class after any existing ones, separated by a space, and does not check for
		/// duplicates.
		/// </summary>
		void AddClass(HtmlControl ctrl, string className)
		{
			string val = ctrl.Attributes["class"];
			if (string.IsNullOrEmpty(val))
				ctrl.Attributes["class"] = className;
			else
				ctrl.Attributes["class"] = val + " " + className;
		}
		#endregion
	}
}
