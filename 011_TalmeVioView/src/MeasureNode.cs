/*
 * Wraps one measure's metadata as a draggable member node with no children. Its icon depends on
 * whether the measure is calculated.
 */
using System;
using TalmeVio.Data;

namespace TalmeVio.View
{
	public class MeasureNode : MemberNode
	{
		public MeasureNode(DataEngine dataEngine, Connection connection, MeasureMetadata metadata, OlapNodeOptions options)
			: base(dataEngine, connection, null, options)
		{
			UniqueName = metadata.UniqueName;
			Caption = metadata.Caption;
			Description = metadata.Description;
			// A missing calculated flag counts as not calculated, which selects the plain measure
			// icon rather than the calculated one.
			IsCalculated = metadata.IsCalculated ?? false;
			Expression = metadata.Expression;
		}

		public override OlapObjectType Type
		{
			get
			{
				return OlapObjectType.Measure;
			}
		}

		public override OlapObjectImageType Image
		{
			get
			{
				if (IsCalculated)
				{
					return OlapObjectImageType.MeasureCalculated;
				}
				else
				{
					return OlapObjectImageType.Measure;
				}
			}
		}

		protected override void AddChildNodes()
		{
		}

		public override bool AllowDrag
		{
			get
			{
				return true;
			}
		}
	}
}
