/*
 * Represents one measure group as a tree node whose children come from a display-folder manager
 * already filled with that group's measures. The constructor records only identity, caption and
 * order. Children are built later through AddChildNodes, and only when the options ask measure
 * groups to show children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.View
{
	public class MeasureGroupNode : OlapNode
	{
		private DisplayFolderManager<IMeasureBaseMetadata> _manager;

        public MeasureGroupNode(DataEngine dataEngine, Connection connection, string measureGroupName, string measureGroupCaption, int measureGroupOrder, DisplayFolderManager<IMeasureBaseMetadata> manager, OlapNodeOptions options)
			: base(dataEngine, connection, options)
		{
			_manager = manager;
			UniqueName = measureGroupName;
			Caption = measureGroupCaption;
			Order = measureGroupOrder;
            if (options.MeasureGroupsShowChildren)
			{
				FlagForLazyLoading();
			}
		}

		public override OlapObjectType Type
		{
			get
			{
				return OlapObjectType.MeasureGroup;
			}
		}

		public override OlapObjectImageType Image
		{
			get
			{
				return OlapObjectImageType.MeasureGroup;
			}
		}

		public int Order { get; }

		protected override void AddChildNodes()
		{
			// Folder nodes are added before loose measures, so folders list first. Each folder
			// node gets this group as its parent, a null fourth argument, and the folder key with
			// its contents.
			Nodes.AddRange(_manager.GetFolders().Select(pair => new MeasureFolderNode(DataEngine, Connection, this, null, pair.Key, pair.Value, Options)).ToArray());
			Nodes.AddRange(_manager.GetLeafNodes().Select(metadata => MeasuresDimensionNode.CreateLeafNode(DataEngine, Connection, metadata, Options)).ToArray());
		}

		public override bool AllowDrag
		{
			get
			{
				return false;
			}
		}
	}
}
