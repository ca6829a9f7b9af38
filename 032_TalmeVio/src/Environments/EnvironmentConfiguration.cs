/*
 * Holds one environment's name and caption, shown in the debugger as "Name - (Caption)".
 */
using System.Diagnostics;

namespace TalmeVio.Environments
{
	[DebuggerDisplay("{Name} - ({Caption})")]
	public class EnvironmentConfiguration
	{
		public string Name
		{
			get;
			set;
		}

		public string Caption
		{
			get;
			set;
		}

		public EnvironmentConfiguration()
		{
		}
	}
}
