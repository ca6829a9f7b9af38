using TalmeVio.Xml.Serialization;
using System;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// String(Text)-Like Operator to filter strings
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class StringArrayFilterItem : ArrayFilterItem<string>, IStringFilterItem
	{
		/// <summary>
		/// comparison type of "the value(s) of this" and "the value(s) of referenced column"
		/// </summary>
		public SearchStringTypes SearchType { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public StringArrayFilterItem() : base(@"stringarrayfilteritem") 
		{
			// Both constructors set the same default, so a filter read from XML without a
			// searchtype attribute keeps SearchComplete.
			SearchType = SearchStringTypes.Exact;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public StringArrayFilterItem(IVariable<string[]> values) : base(@"stringarrayfilteritem", values) 
		{
			SearchType = SearchStringTypes.Exact;
		}

		/// <summary>
		/// write xml attribute
		/// </summary>
		/// <param name="writer"></param>
		protected override void WriteAttributes(System.Xml.XmlWriter writer)
		{
			// Written before the base attributes; attribute order has no effect on reading, since
			// ReadAttribute is matched by name.
			writer.WriteAttributeString("searchtype", ((int)SearchType).ToString());
			base.WriteAttributes(writer);
		}

		/// <summary>
		/// read xml attribute of derived class
		/// </summary>
		/// <param name="reader"></param>
		protected override void ReadAttribute(System.Xml.XmlReader reader)
		{
			// The subclass handles its own attribute and returns early; anything else falls
			// through to the base so table, column, op and comb are still read.
			if (reader.Name == "searchtype")
			{
				SearchType = (SearchStringTypes)Convert.ToInt32(reader.Value);
				return;
			}

			base.ReadAttribute(reader);
		}
	}

	/// <summary>
	/// Operator(s) of inividual numerical values and a inividual column value
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class IntArrayFilterItem : ArrayFilterItem<int>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public IntArrayFilterItem() : base(@"intarrayfilteritem") { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public IntArrayFilterItem(IVariable<int[]> values) : base(@"intarrayfilteritem", values) { }
	}

	/// <summary>
	/// Operator(s) of inividual numerical values and a inividual column value
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class DoubleArrayFilterItem : ArrayFilterItem<double>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DoubleArrayFilterItem() : base(@"doublearrayfilteritem") { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public DoubleArrayFilterItem(IVariable<double[]> values) : base(@"doublearrayfilteritem", values) { }
	}

	/// <summary>
	/// Operator(s) of inividual date-time values and a inividual column value
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class DateTimeArrayFilterItem : ArrayFilterItem<DateTime>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DateTimeArrayFilterItem() : base(@"datetimearrayfilteritem") { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public DateTimeArrayFilterItem(IVariable<DateTime[]> values) : base(@"datetimearrayfilteritem", values) { }
	}

	/// <summary>
	/// Operator(s) of inividual boolean values and a inividual column value
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class BoolArrayFilterItem : ArrayFilterItem<bool>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public BoolArrayFilterItem() : base(@"boolarrayfilteritem") { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public BoolArrayFilterItem(IVariable<bool[]> values) : base(@"boolarrayfilteritem", values) { }
	}

	/// <summary>
	/// Operator(s) of inividual numerical values (can take null) and a inividual column value
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class IntNullArrayFilterItem : ArrayFilterItem<int?>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public IntNullArrayFilterItem() : base(@"intnullarrayfilteritem") { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public IntNullArrayFilterItem(IVariable<int?[]> values) : base(@"intnullarrayfilteritem", values) { }
	}

	/// <summary>
	/// Operator(s) of inividual Numerical values (can take null) and a inividual column value
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class DoubleNullArrayFilterItem : ArrayFilterItem<double?>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DoubleNullArrayFilterItem() : base(@"doublenullarrayfilteritem") { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public DoubleNullArrayFilterItem(IVariable<double?[]> values) : base(@"doublenullarrayfilteritem", values) { }
	}
	
	/// <summary>
	/// Operator(s) of inividual date-time values (can take null) and a inividual column value
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class DateTimeNullArrayFilterItem : ArrayFilterItem<DateTime?>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DateTimeNullArrayFilterItem() : base(@"datetimenullarrayfilteritem") { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public DateTimeNullArrayFilterItem(IVariable<DateTime?[]> values) : base(@"datetimenullarrayfilteritem", values) { }
	}

	/// <summary>
	/// Operator(s) of inividual boolean values (can take null) and a inividual column value
	/// <para>These values are treated as various logical OR per comparison combinator</para>
	/// </summary>
	public class BoolNullArrayFilterItem : ArrayFilterItem<bool?>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public BoolNullArrayFilterItem() : base(@"boolnullarrayfilteritem") { }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="values"></param>
		public BoolNullArrayFilterItem(IVariable<bool?[]> values) : base(@"boolnullarrayfilteritem", values) { }
	}
}
