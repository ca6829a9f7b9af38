/*
 * Wraps an OLAP node model (OlapNode) as a bindable item for a multiselect tree. An instance is
 * built either from an object type and unique name, or from an existing OlapNode with a parent. In
 * the first case a member, level or measure node is created, and metadata comes from the data
 * engine when none is passed. Init copies display state from the node and, when the node already
 * holds children that need no loading, builds the child view models at once. Otherwise GetChildren
 * loads lazily: it raises BeforeNodeChildrenLoaded so a handler can supply override children, may
 * ask the user to cap a large child set, then wraps each child node. Children made through
 * CreateNode pass their loading event on to the parent's handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// The debugger shows each instance by its unique name, which is the Name given to the base
    /// class.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{UniqueName}")]
    public class OlapNodeViewModel : ListItemWithChildrenViewModelBase, IOlapNode, IMultiselectTreeNode
    {
        /// <summary>
        /// Stays null unless the node's description is non-empty and differs from its caption.
        /// </summary>
        private string _toolTipText; // Backfield for ToolTipText    

        /// <summary>
        /// When props is given it is cast to the metadata type that matches the object type;
        /// otherwise the data engine is asked for the metadata of uniqueName on conn. Any other
        /// object type throws ArgumentOutOfRangeException before any state is set.
        /// </summary>
        public OlapNodeViewModel(ApplicationContext ctx, Connection conn, OlapObjectType type, string uniqueName, Dictionary<string, string> props = null) : base(ctx, uniqueName)
        {
            OlapNode node = null;
            switch (type)
            {
                case OlapObjectType.Member:
                    // Member nodes get options that set only the language and receive an extra
                    // null argument; level and measure nodes also set LevelsShowMembers.
                    node = new MemberNode(this.DataEngine, conn, (MemberMetadata)(props ?? DataEngine.GetMemberProps(conn, uniqueName)), new OlapNodeOptions(_ctx.Settings.LanguageID), null);
                    break;
                case OlapObjectType.Level:
                    node = new LevelNode(this.DataEngine, conn, (LevelMetadata)(props ?? DataEngine.GetLevelProps(conn, uniqueName)), new OlapNodeOptions(_ctx.Settings.LanguageID) { LevelsShowMembers = true });
                    break;
                case OlapObjectType.Measure:
                    node = new MeasureNode(this.DataEngine, conn, (MeasureMetadata)(props ?? DataEngine.GetMeasureProps(conn, uniqueName)), new OlapNodeOptions(_ctx.Settings.LanguageID) { LevelsShowMembers = true });
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }


            // NodeBuilder has to be set before Init, which reads every display value from it.
            this.NodeBuilder = node;
            // The caption is copied here because this constructor passes only the unique name to
            // the base class.
            this.Caption = node.Caption; 

            Init();
        }

        /// <summary>
        /// Wraps a node that already exists, such as a child produced by a parent's GetChildren;
        /// the caption and the loading flag come straight from the node.
        /// </summary>
        public OlapNodeViewModel(ApplicationContext ctx, OlapNode nodeBuilder, OlapNodeViewModel parent = null) : base(ctx, nodeBuilder.UniqueName, nodeBuilder.Caption, nodeBuilder.RequiresLoading)
        {
            this.NodeBuilder = nodeBuilder;
            // Parent stays null for nodes made by the other constructor or without a parent
            // argument.
            this.Parent = parent;

            Init();
        }

        /// <summary>
        /// Both constructors call this last, once NodeBuilder is set.
        /// </summary>
        void Init()
        {

            // Initialize props
            if (!string.IsNullOrEmpty(NodeBuilder.Description) && NodeBuilder.Description != NodeBuilder.Caption)
            {
                ToolTipText = NodeBuilder.Description;
            }
            this.ImageType = NodeBuilder.Image;
            this.Type = NodeBuilder.Type;
            // Each view model gets a new Guid, so two view models over the same node have
            // different ids.
            this.Guid = Guid.NewGuid();
            // A node is highlighted only when the options turn highlighting on and the node is a
            // default.
            this.HighlightAsDefault = NodeBuilder.Options.HighlightDefaultSelections && NodeBuilder.IsDefault;

            if (!NodeBuilder.RequiresLoading && NodeBuilder.Nodes != null && NodeBuilder.Nodes.Count > 0)
            {
                // Pre-populate the tree. The children must be built without being added to the Children  first, because the childrens' parent is the node - if we add it to the children and then build the childrens' children, 
                // the UI may complete populating that children children list (because building and binding completes quicker than the code that follows in this method) BEFORE we add the child req to the childrens' childrens' children
                ChildrenLoaded = false;
                LoadChildren();
            }
        }

        public IMultiselectTreeNode Parent { get; private set; }

        public OlapNode NodeBuilder { get; private set; }

        /// <summary>
        /// Returns the base Name, which both constructors set to the node's unique name.
        /// </summary>
        public string UniqueName
        {
            get
            {
                return this.Name;
            }
        }

        public OlapObjectType Type { get; private set; }

        public OlapObjectImageType ImageType { get; private set; }

        public Guid Guid { get; private set; }

        public string ToolTipText
        {
            get
            {
                return _toolTipText;
            }
            set
            {
                if (_toolTipText != value)
                {
                    _toolTipText = value;
                    this.OnPropertyChanged(nameof(ToolTipText));
                }
            }
        }

        /// <summary>
        /// Visibility is stored on the OlapNode itself, so this setter changes the shared node; it
        /// notifies only when the value actually changes.
        /// </summary>
        public override bool UnderlyingObjectIsVisible
        {
            get
            {
                return NodeBuilder.Visible;
            }
            set
            {
                if (NodeBuilder.Visible != value)
                {
                    NodeBuilder.Visible = value;
                    this.OnPropertyChanged(nameof(UnderlyingObjectIsVisible));
                }
            }
        }

        public bool HighlightAsDefault { get; private set; }

        public bool AllowDrag
        {
            get
            {
                return NodeBuilder.AllowDrag;
            }
        }

        /// <summary>
        /// For a node that needs loading, handlers may first supply children; without them, a child
        /// count above MaxChildNodes asks the user how many to fetch. Cancelling returns only the
        /// placeholder child. Otherwise CompleteLoading runs and every child node is wrapped.
        /// </summary>
        internal override IEnumerable<ListItemViewModelBase> GetChildren()
        {
            if (NodeBuilder.RequiresLoading)
            {
                NodeChildrenEventArgs e = new NodeChildrenEventArgs { Node = NodeBuilder };
                // lazy loading
                this.OnBeforeNodeChildrenLoaded(this, e);
                // check for assignment here
                NodeBuilder.OverrideChildren = e.Children;
                if (NodeBuilder.OverrideChildren == null) // check for override
                {
                    int largeChildrenCount = NodeBuilder.GetLargeChildCount();
                    // A MaxChildNodes of 0 turns the limit off. With a limit of 500, a node with
                    // 2000 children opens the dialog, while one with exactly 500 does not.
                    if (largeChildrenCount > NodeBuilder.Options.MaxChildNodes && NodeBuilder.Options.MaxChildNodes != 0)
                    {
                        // The second lambda stores the user's choice: a null ChildrenToRetrieve
                        // for all children, else the count from ReturnX. A null or false dialog
                        // result counts as a cancel.
                        if (!(FormExtensions.ShowDialog<IOlapTreeExpandOptions>
                            (frm => frm.Init(largeChildrenCount, NodeBuilder.Options.MaxChildNodes),
                                frm => NodeBuilder.ChildrenToRetrieve = frm.ReturnAll ? default(int?) : frm.ReturnX
                            ) ?? false))
                        {
                            // Returning only the placeholder keeps the node expandable without
                            // loading it, and CompleteLoading is skipped.
                            return new ListItemViewModelBase[] { DummyChild };
                        }
                    }
                }

                NodeBuilder.CompleteLoading();
            }

            // Select is lazy, so a new set of child view models is created each time the sequence
            // is enumerated.
            return NodeBuilder.Nodes.Select(node => this.CreateNode(node, this));
        }

        public event System.EventHandler<NodeChildrenEventArgs> BeforeNodeChildrenLoaded;

        /// <summary>
        /// The sender is passed on unchanged, so an event forwarded from a child reaches handlers
        /// with the child as sender and e.Children set by them reaches that child.
        /// </summary>
        protected virtual void OnBeforeNodeChildrenLoaded(object sender, NodeChildrenEventArgs e)
        {
            this.BeforeNodeChildrenLoaded?.Invoke(sender, e);
        }

        protected virtual OlapNodeViewModel CreateNode(OlapNode node, OlapNodeViewModel parent)
        {
            var m = new OlapNodeViewModel(Context, node, parent);
            // Hooking the parent's raiser to the child's event chains the request upward, so a
            // handler on the root hears the loading of every descendant created here.
            m.BeforeNodeChildrenLoaded += this.OnBeforeNodeChildrenLoaded;
            return m;
        }

        IEnumerable<IMultiselectTreeNode> IMultiselectTreeNode.Children
        {
            get
            {
                // Until children are loaded the interface reports none, rather than exposing the
                // placeholder entry.
                if (ChildrenLoaded)
                {
                    return Children.Cast<IMultiselectTreeNode>();
                }
                return new IMultiselectTreeNode[0];
            }
        }
    }


    /// <summary>
    /// Node is the node about to load its children; a handler may set Children to replace the list
    /// it would load.
    /// </summary>
    public class NodeChildrenEventArgs : EventArgs
    {
        public OlapNode Node;
        public OlapNode[] Children;
    }
}
