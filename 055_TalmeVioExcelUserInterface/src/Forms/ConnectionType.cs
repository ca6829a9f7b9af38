/*
 * Holds one connection option: a description, a file-browse flag, default properties and a
 * data-layer connection type. ToString returns Description, so anything that shows the object as
 * text shows that description.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
	class ConnectionType
	{
		public string Description { get; set; }
		public bool BrowseFile { get; set; }
		public Dictionary<string, string> DefaultProperties { get; set; }
		public TalmeVio.Data.ConnectionType Type { get; set; }

		public override string ToString()
		{
			return this.Description;
		}
	}
}
