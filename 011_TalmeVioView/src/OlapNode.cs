/*
 * Base for every tree node: it holds the data engine, connection, options, parent link and child
 * list, and implements lazy child loading. Subclasses flag themselves for loading and supply
 * AddChildNodes. CompleteLoading runs that step once, or instead fills children from
 * OverrideChildren capped by ChildrenToRetrieve. The large-child count likewise prefers the
 * override array's length.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;

namespace TalmeVio.View
{
    public abstract class OlapNode : IOlapNode, IMember
    {
        private List<OlapNode> _nodes = new List<OlapNode>();

        protected OlapNode(DataEngine dataEngine, Connection connection, OlapNodeOptions options, OlapNode parent = null)
        {
            DataEngine = dataEngine;
            Connection = connection;
            Options = options;
            Enabled = true;
            Visible = true;
            Parent = parent;
        }

        protected DataEngine DataEngine { get; set; }
        protected Connection Connection { get; set; }

        public OlapNodeOptions Options { get; set; }
        public OlapNode Parent { get; private set; }

        public IEnumerable<OlapNode> GetAncestors(bool includeThis, bool topToBottom = true)
        {
            var ancestors = new List<OlapNode>();

            // The walk follows Parent links upward, so it collects the nearest node first;
            // reversing gives root-to-node order.
            for (OlapNode parent = includeThis ? this : Parent; parent != null; parent = parent.Parent)
            {
                ancestors.Add(parent);
            }

            if (topToBottom)
            {
                ancestors.Reverse();
            }

            return ancestors;
        }

        public string UniqueName { get; protected set; }
        public string Caption { get; protected set; }
        public string Description { get; protected set; }

        public virtual bool IsDefault
        {
            get
            {
                return false;
            }
        }

        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public bool RequiresLoading { get; private set; }

        protected virtual void FlagForLazyLoading()
        {
            RequiresLoading = true;
        }

		public void CompleteLoading()
		{
			if (RequiresLoading)
			{
				// Any children added before loading are discarded.
				Nodes.Clear();
                if (OverrideChildren != null)
                {
                    // For example, 10 override children with ChildrenToRetrieve 4 adds the first
                    // four. ChildrenToRetrieveStart is not applied on this path.
                    int count = ChildrenToRetrieve == null ? OverrideChildren.Length : System.Math.Min(ChildrenToRetrieve.Value, OverrideChildren.Length);
                    Nodes.AddRange(OverrideChildren.Take(count));
                }
                else
                {
				    AddChildNodes();
                }

				// The flag is cleared only after loading, so later calls do nothing until
				// FlagForLazyLoading is called again. If AddChildNodes throws, the flag stays set.
				RequiresLoading = false;
			}
		}

        public OlapNode[] OverrideChildren { get; set; } = null;

		protected virtual int GetLargeChildCountCore()
		{
			// -1 is the base value for nodes that report no child count of their own.
			return -1;
		}

        public int GetLargeChildCount()
        {
            if (OverrideChildren != null)
            {
                // An override array's length wins over the subclass count, even when
                // ChildrenToRetrieve would cap what loading adds.
                return OverrideChildren.Length;
            }

            return GetLargeChildCountCore();
        }

        public int? ChildrenToRetrieve { get; set; }
        public long ChildrenToRetrieveStart { get; set; }

        public List<OlapNode> Nodes
        {
            get
            {
                return _nodes;
            }
        }

		public abstract OlapObjectType Type { get; }
		public abstract OlapObjectImageType Image { get; }

		protected abstract void AddChildNodes();

		public abstract bool AllowDrag { get; }

		#region IMember Members

		string IMember.UniqueName
		{
			get { return UniqueName; }
		}

		string IMember.Caption
		{
			get { return Caption; }
		}

		#endregion
	}
}
