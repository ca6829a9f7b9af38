/*
 * Collection of Variable items serialised under "dbvariables"; looking up by name returns the
 * first match or null.
 */
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	public class VariableCollection : SerialisableObjectCollection<Variable>
	{
		public VariableCollection() : base("dbvariables")
		{
		}

		public Variable this[string name]
		{
			get { return this.FirstOrDefault(v => v.Name == name); }
		}
	}
}
