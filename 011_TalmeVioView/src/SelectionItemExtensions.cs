using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    public static class SelectionItemExtensions
    {
        /// <summary>
        /// Get a name for the particular item
        /// We sometimes want the name of the filter
        /// rather than a RefershableAndResizableRange
        /// that tie to the filter
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static string GetCaption(this SelectionItem item)
        {
            // A slicer filter is described by the slicer's caption from the caption provider, not
            // by the item's own caption.
            if (item is DimensionSlicerSelectionItem dssi)
            {
                // With no slicer this calls the item's own GetCaption instance method, which takes
                // precedence over this extension and so does not recurse.
                if (dssi.Slicer == null)
                    return dssi.GetCaption();
                else
                    return ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(dssi.Slicer);
            }
            else if (item is NamedSet ns)
                return "{" + ns.Caption + "}";
            else if (item is HierarchyMembers)
                return TextResources.GetString("setAllMembers");
            else if (item is CalculatedMember mem)
                return mem.Caption;
            else if (item is TableFilterSelectionItem tfsi)
            {
                // A data table that is not a range container gives a null address, so only the
                // resource text is shown.
                string address = (tfsi.DataTable as Model.IRangeContainer)?.Address;
                return TextResources.GetString("TableFilterSelectionItem") + " " + address;
            }
            else return item.ToString();
        }

        /// <summary>
        /// Will be used in multiple places - e.g., a selection object for a slicer 
        /// can be used within a formula for an item.
        /// This could have emerged from a previous properties call
        /// </summary>
        /// <param name="sel"></param>
        /// <param name="de"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static string GenerateArgumentForFormula(this SelectionItem sel, DataEngine de, Connection conn,
            bool quoteString = true)
        {
            // quoteString is passed on unchanged to the formula serialiser.
            return FormulaSerialiser.GetValueForFormula(de, conn, sel, quoteString);
        }
    }
}
