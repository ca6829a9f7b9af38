using System;
using System.Collections.Generic;
using TalmeVio.Data;

namespace TalmeVio.View
{
    /// <summary>
    /// Root of the browsable tree; subclasses supply the top-level nodes.
    /// </summary>
    public abstract class OlapTree
    {
		/// <summary>
		/// Raised when the tree options are updated
		/// </summary>
		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;

		/// <summary>
		/// Raises the OptionsUpdated event with the given olap tree options
		/// </summary>
		/// <param name="options">Cubes olap tree options</param>
		public void OnOptionsUpdated(OlapNodeOptions options)
		{
			// The null check keeps raising without subscribers from throwing.
			if (OptionsUpdated != null)
			{
				OptionsUpdated(this, new EventArgs<OlapNodeOptions>(options));
			}
		}

        protected DataEngine DataEngine { get; set; }
        public Connection Connection { get; set; }

        public OlapNodeOptions Options { get; private set; }

        /// <summary>
        /// The nodes that are displayed in the control's tree. 
        /// </summary>
        public List<OlapNode> Nodes { get; private set; }

        public OlapTree(int langID)
        {
            Options = new OlapNodeOptions(langID);
            Nodes = new List<OlapNode>();
        }

        protected abstract void InsertTopLevelNodes();

        /// <summary>
        /// Clear and reset the tree using the current DataEngine and Connection
        /// </summary>
        public virtual void UpdateTreeView()
        {
            // Nodes are cleared even when no engine or connection is set, which leaves an empty
            // tree.
            Nodes.Clear();

            if (DataEngine != null && Connection != null)
            {
                InsertTopLevelNodes();
            }
        }
    }
}
