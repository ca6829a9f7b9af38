/*
 * A draggable, childless tree node for a member property, taking its unique name and caption from
 * a property dictionary. The XL3_UNIQUE_NAME and PROPERTY_CAPTION keys must both exist, because
 * the Dictionary indexer throws KeyNotFoundException otherwise.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View
{
	public class MemberPropertyNode : OlapNode
	{
		public MemberPropertyNode(DataEngine dataEngine, Connection connection, Dictionary<string, string> props, OlapNodeOptions options)
			: base(dataEngine, connection, options, null)
		{
			this.UniqueName = props["XL3_UNIQUE_NAME"];
			this.Caption = props["PROPERTY_CAPTION"];
		}

		public override OlapObjectType Type
		{
			get { return OlapObjectType.MemberProperty; }
		}

		public override OlapObjectImageType Image
		{
			get { return OlapObjectImageType.MemberProperty; }
		}

		public override bool AllowDrag
		{
			get { return true; }
		}

		protected override void AddChildNodes()
		{

		}
	}
}
