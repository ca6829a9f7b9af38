using System.Collections.Generic;

using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
    /// <summary>	Interface for tree view item objects to implement in order to work with the base classes. </summary>
    public interface ITreeViewItem 
    {
        /// <summary>	Gets or sets the checkbox state. </summary>
        bool? IsChecked { get; set; }

        /// <summary>	Gets the parent. </summary>
        ITreeViewItem Parent { get; }

        /// <summary>	Gets the children. </summary>
        IEnumerable<ITreeViewItem> Children { get; }

        /// <summary>	Gets or sets a value indicating whether this object is expanded. </summary>
        bool IsExpanded { get; set; }
    }
}
