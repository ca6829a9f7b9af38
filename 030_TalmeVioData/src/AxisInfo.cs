/*
 * Immutable value pairing an axis number and a unique name with a list of property names; the list
 * reference is stored as passed, so it is shared with the caller.
 */
using System.Collections.Generic;

namespace TalmeVio.Data
{
	public struct AxisInfo
	{
		private readonly int _axis;
		private readonly string _uniqueName;
		private readonly List<string> _properties;

		public AxisInfo(int Axis, string UniqueName, List<string> Properties)
		{
			_axis = Axis;
			_uniqueName = UniqueName;
			_properties = Properties;
		}

		public int Axis
		{
			get
			{
				return _axis;
			}
		}

		public string UniqueName
		{
			get
			{
				return _uniqueName;
			}
		}

		public List<string> Properties
		{
			get
			{
				return _properties;
			}
		}
	}
}
