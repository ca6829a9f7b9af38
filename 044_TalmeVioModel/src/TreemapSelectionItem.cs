/*
 * Selection item tied to a treemap by Guid. The treemap is looked up in the workbook on each
 * access, and its selected member for the parent hierarchy becomes the item's only member.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class TreemapSelectionItem : GuidObjectSelectionItem<Treemap>
    {
        
        public TreemapSelectionItem(Workbook book) : this(book, null) { }

        public TreemapSelectionItem(Workbook book, Treemap tm) : base(book, tm) { }

        public Treemap Treemap
	    {
            get
            {
                // Looked up on each call, so a treemap no longer in the workbook yields null, and
                // the caption then falls back to #Treemap!.
                return Workbook.FindTreemap(_guid);
            }
            set { SetObject(value); }
	    }

        protected override Treemap GetObject()
        {
            return Treemap;
        }
        
        public override IList<string> GetMembers()
        {
	        Treemap treemap = Treemap;

	        // Returns one member when the treemap has a selection for ParentHierarchy, otherwise
	        // an empty list.
	        return treemap != null && treemap.SelectedMembers.TryGetValue(ParentHierarchy, out var selectedMember) ? new List<string>{selectedMember} : new List<string>();
        }

        #region ICustomSelectionItem Members

        public override Report Report
        {
            get
            {
                return Treemap?.Report;
            }
        }

        public override string GetCaption()
        {
	        Treemap treemap = Treemap;
	        return treemap != null ? treemap.Caption : "#Treemap!";
        }

        public override CustomSelectionItem Clone()
        {
            return new TreemapSelectionItem(Workbook, Treemap);
        }

        protected override string ItemType
        {
            get { return "treemapselectionitem"; }
        }

        protected override string GuidType
        {
            get { return "tm"; }
        }
        #endregion

    }
}
