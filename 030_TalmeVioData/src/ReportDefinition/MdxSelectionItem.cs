using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Base class for selection items that provide a set of members to work with.
    /// </summary>
    public abstract class MdxSelectionItem : SelectionItem
    {
        /// <summary>
        /// The MDX to provide the set.
        /// </summary>
        public abstract string Mdx { get; }

        /// <summary>
        /// Displays the query text itself, which can be null.
        /// </summary>
        public override string ToString()
        {
            return Mdx;
        }
    }
}
