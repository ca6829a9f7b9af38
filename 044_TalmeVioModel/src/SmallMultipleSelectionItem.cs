/*
 * A selection item bound to a small multiple chart through the guid held by its base class. The
 * chart is looked up in the workbook on every access, not cached. Once the chart is gone, Report
 * is null, the caption is "#SMC!" and GetMembers is empty. ItemType and GuidType supply the fixed
 * strings the base class uses.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
    public class SmallMultipleSelectionItem : GuidObjectSelectionItem<SmallMultipleChart>
    {
        public SmallMultipleSelectionItem(Workbook book)
            : this(book, null)
        {
        }

        public SmallMultipleSelectionItem(Workbook book, SmallMultipleChart smc)
            : base(book, smc)
        {
        }

        public SmallMultipleChart SmallMultiple
        {
            get
            {
                // Resolving by guid on each read means the item follows the workbook's current
                // chart, and yields null once the chart is removed.
                return Workbook.FindSmallMultipleChart(_guid);
            }
            set
            {
                SetObject(value);
            }
        }

        protected override SmallMultipleChart GetObject()
        {
            return SmallMultiple;
        }

        public override IList<string> GetMembers()
        {
            SmallMultipleChart smc = SmallMultiple;
            if (smc != null)
            {
                MemberInfoList info;
                // Only entries of Member type on ParentHierarchy count, reduced to distinct unique
                // names.
                if (smc.SelectedMembers.TryGetValue(ParentHierarchy, out info))
                {
                    return info.Where(m => m.MemberType == MemberInfo.MemberTypes.Member).Select(m => m.UniqueName).Distinct().ToList();
                }
            }
            return new List<string>();
        }

        public override Report Report
        {
            get
            {
                return SmallMultiple?.Report;
            }
        }

        public override string GetCaption()
        {
            SmallMultipleChart smc = SmallMultiple;
            if (smc != null)
                return smc.Caption;
            return "#SMC!";
        }

        public override CustomSelectionItem Clone()
        {
            // The clone re-resolves the chart, so cloning after the chart is gone passes null to
            // the new item.
            return new SmallMultipleSelectionItem(Workbook, SmallMultiple);
        }

        protected override string ItemType
        {
            get { return "smallmultipleselectionitem"; }
        }

        protected override string GuidType
        {
            get { return "smc"; }
        }
    }
}
