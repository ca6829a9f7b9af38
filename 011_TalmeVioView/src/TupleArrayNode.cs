/*
 * A childless, draggable tree node that wraps a tuple array. It is shown with the named-set image
 * and uses its caption as its text.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View
{
	public class TupleArrayNode : OlapNode
	{
		private TupleArray _tuplearr = null;

		public TupleArrayNode(TalmeVio.Data.DataEngine dataEngine, TalmeVio.Data.Connection connection, TalmeVio.Data.ReportDefinition.TupleArray tuplearr, OlapNodeOptions options)
			: base(dataEngine, connection, options, null)
		{
			_tuplearr = tuplearr;

			// A null tuple array throws here, because its names are read at once.
			this.UniqueName = _tuplearr.UniqueName;
			this.Caption = _tuplearr.Caption;
		}

		public override OlapObjectType Type
		{
			get { return OlapObjectType.TupleArray; }
		}

		public override OlapObjectImageType Image
		{
			get { return OlapObjectImageType.NamedSet; }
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


		public override string ToString()
		{
			return Caption;
		}

		public string[] GetDimensions()
		{
			// Returns null when the tuple array has no Dimensionality.
			return _tuplearr.Dimensionality?.Value;
		}
	}
}
