using System.Text;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.Analytics;
using TalmeVio.View.Reports;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.WebControls;

namespace TalmeVio.Web.Site.UserControl.AnalyticsControls
{
    /// <summary>
    /// InfoBar for when sheet is not embedded
    /// </summary>
    public class SheetDescriptionBar : WebControls.UserControl
    {
        private Sheet _sheet;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sheet"></param>
        public SheetDescriptionBar(Sheet sheet)
        {
            _sheet = sheet;
            
        }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            var div = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
            // The caption text is set through InnerText, so it is HTML-encoded when written; the
            // div is added before base.Render so it is rendered as a child.
            div.InnerText = GenerateSheetDescription(DataEngine, _sheet, LangID);
            Controls.Add(div);
            base.Render(writer);
        }

        /// <summary>
        /// Method to generate the sheet description (Gross Sales, Dec-18, Sydney and Melbourne)
        /// </summary>
        /// <param name="de">Dataengine used to find data for measuresdimension</param>
        /// <param name="sheet">sheet that is to have a description generated</param>
        /// <param name="LangID">LangID property in TalmeVioPage</param>
        public static string GenerateSheetDescription(DataEngine de, Sheet sheet, int LangID)
        {
            // Builds e.g. "Gross Sales, Dec-18 for Sydney, Melbourne": measures first, then row
            // members after " for ", then any axis operations.
            StringBuilder sb = new StringBuilder();
            
            Report r = sheet.GetFirstReport();
            string sep = "";
            Dimension dim = r.MeasuresDimension;
            // A measures dimension on the point-of-view axis shows only its default member; on any
            // other axis its explicit selections are used, falling back to the default when
            // nothing is selected.
            if (dim.Dimensions.Axis.ID == Axes.Filters)
                AddDefaultMember(de, r.Connection, dim, sb, ref sep);
            else
                AddMembers(de, r.Connection, dim, sb, ref sep, addDefaultMember: true);

            // Reset after the measures so the first row member is preceded by " for ";
            // TryAppendMember turns it back to ", " once something is appended. If no row member
            // is appended, no " for " appears.
            sep = " for ";

            //Get the selected members of the row axis dimensions, other than measures
            foreach(Dimension d in r.Axes[Axes.Rows].Dimensions)
            {
                // Measures were already described above, so they are skipped here to avoid listing
                // them twice.
                if (d.DimensionType != DimensionTypes.Measures)
                    AddMembers(de, r.Connection, d, sb, ref sep, addDefaultMember: false);
            }

            string memberListConcat;

            //Find the currently active operations on the row and column statements
            foreach(var axis in AnalyticsbookController.ReportAxes)
            {
                // Each axis with active operations adds its own ", "-prefixed text, independent of
                // the running separator.
                if(r.AxisHasOperations(axis, out memberListConcat))
                {
                    sb.Append($", {memberListConcat}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Helper method that adds the selected members of an axis to a string builder object.
        /// </summary>
        /// <param name="de">Dataengine used to find data for axis</param>
        /// <param name="conn">Connection used to query for data that is returned by dataengine</param>
        /// <param name="dim">Dimension that selections are to be returned for</param>
        /// <param name="sb">String builder object that is to store members</param>
        /// <param name="sep">String seperator that gets added in front of each member</param>
        /// <param name="addDefaultMember">Is this the first AddMembers for an axis? Should the default member be added? (First being measures axis)</param>
        private static void AddMembers(DataEngine de, Connection conn, Dimension dim, StringBuilder sb, ref string sep, bool addDefaultMember)
        {
            // With no selections, only the measures call asks for the default member; row
            // dimensions with no selections add nothing.
            if (dim.MemberSelections.Count == 0)
            {
                if (addDefaultMember)
                {
                    AddDefaultMember(de, conn, dim, sb, ref sep);
                }
            }
            else
            {
                //Find if its a Member, Dimension or Level selection type and add them if they are of their type.
                foreach(var m in dim.MemberSelections)
                {
                    // Selection items of other types fall through every branch and add nothing to
                    // the description.
                    if (m.Item is Member)
                        TryAppendMember(sb, ref sep, ((Member)m.Item).Caption, m.SelectionType);
                    else if(m.Item is TalmeVio.Model.DimensionSlicerSelectionItem)
                        foreach(var caption in ((DimensionSlicer)((TalmeVio.Model.DimensionSlicerSelectionItem)m.Item).Slicer).MembersSelectedCaptions)
                            TryAppendMember(sb, ref sep, caption, m.SelectionType);
                    else if (m.Item is DefaultMember)
                        AddDefaultMember(de, conn, dim, sb, ref sep);
                    else if (m.Item is Level)
                        TryAppendMember(sb, ref sep, m.Item.Caption, m.SelectionType);
                }
            }
        }

        /// <summary>
        /// Adds the default member to the string builder parameter
        /// </summary>
        /// <param name="de">Dataengine to get data about the default member</param>
        /// <param name="conn">Connection that the dataengine method will query to get data on the default member</param>
        /// <param name="dim">Dimension that has the default member</param>
        /// <param name="sb">String builder object that the default member caption is to be added to</param>
        /// <param name="sep">String seperator that gets added in front of each member</param>
        private static void AddDefaultMember(DataEngine de, Connection conn, Dimension dim, StringBuilder sb, ref string sep)
        {
            string defaultMemberCaption;
            // Any lookup failure falls back to the raw default member name, so the description is
            // still produced.
            try
            {
                defaultMemberCaption = de.GetMemberProp(conn, dim.DefaultMember, "MEMBER_CAPTION");
            }
            catch
            {
                defaultMemberCaption = dim.DefaultMember;
            }

            // The default member is always described as an explicit selection, whatever its
            // source.
            TryAppendMember(sb, ref sep, defaultMemberCaption, MemberSelectionType.Member);
        }

        /// <summary>
        /// Tries to append a member caption to a string buildeer parameter
        /// </summary>
        /// <param name="sb">String builder object to be added to</param>
        /// <param name="sep">String seperator added in front of the member - set to ", " after the first member gets added</param>
        /// <param name="memcaption">Caption of member that is to be added</param>
        /// <param name="type">What type of selection is the member - Explicit, All, NoChildren etc.</param>
        private static void TryAppendMember(StringBuilder sb, ref string sep, string memcaption, MemberSelectionType type)
        {
            string memDescribe = GetSelectionDescription(memcaption, type);
            // A null description leaves both the text and the separator unchanged, so a skipped
            // member never leaves a dangling separator.
            if (memDescribe != null)
            {
                sb.Append(sep + memDescribe);
                sep = ", ";
            }
        }

        /// <summary>
        /// Gets the summary description based on the given member caption and 
        /// selection type.
        /// </summary>
        /// <returns>Description for the given combination of member caption and type.</returns>
        private static string GetSelectionDescription(string caption, MemberSelectionType type) 
        { 
            // Currently returns the caption unchanged for every selection type, so only a null
            // caption is ever skipped.
            return caption; 
        }
    }
}
