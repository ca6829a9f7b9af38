using System.Linq;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.Model.Settings
{
    /// <summary>
    /// Task pane entries, serialised under a "taskpaneinfos" element.
    /// </summary>
    public class TaskPaneInfoCollection : SerialisableObjectCollection<TaskPaneInfo>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public TaskPaneInfoCollection()
            : base("taskpaneinfos")
        {
        }


        /// <summary>
        /// Look up a TaskPaneInfo with the specified type.
        /// </summary>
        public TaskPaneInfo this[string type]
        {
            get
            {
                // The Type comparison is ordinal and case-sensitive. With duplicate types the
                // first entry wins, and null is returned when there is no match.
                return this.Where(tpi => tpi.Type == type).FirstOrDefault();
            }
        }
    }
}
