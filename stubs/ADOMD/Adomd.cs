// Stand-in for the ADOMD COM interop assembly (ActiveX Data Objects Multidimensional). No COM OLE DB for OLAP provider
// is here, so opening a cellset throws COMException, as ADOMD does when the provider cannot be found.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ADOMD
{
	public class Member
	{
		public string Name { get; set; }
		public string UniqueName { get; set; }
		public string Caption { get; set; }
		public string LevelName { get; set; }
		public int LevelDepth { get; set; }
		public int ChildCount { get; set; }
		public bool DrilledDown { get; set; }
		public bool ParentSameAsPrev { get; set; }
		public ADODB.Properties Properties { get; } = new ADODB.Properties();
	}

	public class Members : IEnumerable
	{
		private readonly List<Member> _items = new List<Member>();
		public int Count { get { return _items.Count; } }
		/// <summary>
		/// Only a number is accepted here: a name makes Convert.ToInt32 throw FormatException,
		/// whereas ADOMD also looks members up by name.
		/// </summary>
		public Member this[object index] { get { return _items[Convert.ToInt32(index)]; } }
		public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
	}

	public class Position
	{
		public int Ordinal { get; set; }
		public Members Members { get; } = new Members();
	}

	public class Positions : IEnumerable
	{
		private readonly List<Position> _items = new List<Position>();
		public int Count { get { return _items.Count; } }
		public Position this[object index] { get { return _items[Convert.ToInt32(index)]; } }
		public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
	}

	public class Axis
	{
		public string Name { get; set; }
		public int DimensionCount { get; set; }
		public Positions Positions { get; } = new Positions();
	}

	public class Axes : IEnumerable
	{
		private readonly List<Axis> _items = new List<Axis>();
		public int Count { get { return _items.Count; } }
		public Axis this[object index] { get { return _items[Convert.ToInt32(index)]; } }
		public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
	}

	public class Cellset
	{
		public Axes Axes { get; } = new Axes();
		public Axis FilterAxis { get; } = new Axis();
		/// <summary>
		/// State is fixed at closed, since Open always throws.
		/// </summary>
		public int State { get { return (int)ADODB.ObjectStateEnum.adStateClosed; } }

		public void Open(object dataSource, object activeConnection)
		{
			throw new COMException("Provider cannot be found. It may not be properly installed.", unchecked((int)0x800A0E7A));
		}

		public void Close() { }
	}
}
