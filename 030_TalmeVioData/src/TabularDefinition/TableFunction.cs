/*
 * Base for table operations that can nest: each holds an optional inner Function and an optional
 * DAX override, written in a tblfunc element that each subclass here adds after its own content.
 * New maps element names to concrete types and ReadNew builds and reads one; the collection uses
 * New for its items. Subclass readers clear state, then dispatch children by local name until
 * their closing tag, handing tblfunc to this class. Variables are read through ReadUnknownElement
 * and matched by their Name.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.TabularDefinition
{
	/// <summary>
	/// A wrapper around filtering code or other table function to internalise power query operations w/o involving data extensions
	/// </summary>
	public abstract class TableFunction : SerialisableObject
	{
		/// <summary></summary>
		public TableFunction Function { get; set; }

		/// <summary>Override the DAX a power query data connection would use to load the table.</summary>
		public IVariable<string> DaxOverride { get; set; }

		/// <summary>
		/// Reset all values to default
		/// </summary>
        public virtual void Clear()
		{
            // Overrides reset their own fields and then call this.
            DaxOverride = null;
		}

        /// <summary></summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"tblfunc");

			if (Function != null)
			{
				Function.WriteXml(writer);
			}

			// An override is written only when it has a non-empty value, so an empty override
			// reads back as null.
			if (this.DaxOverride != null && !string.IsNullOrEmpty(this.DaxOverride.Value))
			{
				this.DaxOverride.WriteXml(writer, "daxoverride");
			}

			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"tblfunc")
			{
				throw new Exception(@"Unexpected Node");
			}

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				if (reader.LocalName == @"tblfunc")
				{
					reader.Read();
					return;
				}
				else if (IsTableFunction(reader))
				{
					// IsTableFunction has just matched, so ReadNew builds and reads the nested
					// function and does not return null here.
					Function = ReadNew(reader);
				}
				else
				{
					// Any other element is read as an unknown element. Only a variable named
					// daxoverride is kept, and the as cast gives null if it is not a string
					// variable.
					var o = this.ReadUnknownElement(reader);

					if (o is IVariable variable)
					{
						if (variable.Name == "daxoverride")
						{
							DaxOverride = o as IVariable<string>;
						}
					}
				}
			}
		}

		/// <summary>
		/// The names here must stay the same as those in New; a name listed here but not in New
		/// would make ReadNew return null.
		/// </summary>
		internal static bool IsTableFunction(XmlReader reader)
		{
			switch (reader.LocalName)
			{
				case @"tablefilter":
				case @"tableranking":
				case @"tablevalues":
				case @"tablepage":
					return true;
				default:
					return false;
			}
		}

		internal static TableFunction New(XmlReader reader)
		{
			switch (reader.LocalName)
			{
				case @"tablefilter":
					return new TableFilter();
				case @"tableranking":
					return new TableRanking();
				case @"tablevalues":
					return new TableValues();
				case @"tablepage":
					return new TablePage();
				default:
					return null;
			}
		}

		/// <summary>
		/// For an unrecognised name the element is skipped before returning null, so the caller's
		/// read loop still moves forward.
		/// </summary>
		internal static TableFunction ReadNew(XmlReader reader)
		{
			TableFunction tblFunc = New(reader);

			if (tblFunc == null)
			{
				reader.Skip();
				return null;
			}

			tblFunc.ReadXml(reader);
			return tblFunc;
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public class TableFunctionCollection : SerialisableAbstractObjectCollection<TableFunction>
	{
		/// <summary>
		/// 
		/// </summary>
		public TableFunctionCollection() : base(@"tblfuncs") { }

		/// <summary>
		/// 
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		override protected TableFunction New(XmlReader reader)
		{
			// Uses the same name-to-type map as nested functions.
			return TableFunction.New(reader);
		}
	}

	/// <summary>
	/// 
	/// </summary>
	public class TablePage : TableFunction
	{
		/// <summary></summary>
		public IVariable<int> Skip{ get; set; }
		/// <summary></summary>
		public IVariable<int> Count { get; set; }

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"tablepage");

			// A null Skip or Count is left out of the XML.
			Skip?.WriteXml(writer, @"skip");
			Count?.WriteXml(writer, @"count");

			base.WriteXml(writer);

			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"tablepage")
			{
				throw new Exception(@"Unexpected Node");
			}

			// TablePage has no Clear of its own, so this resets only DaxOverride.
			Clear();

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case @"tablepage":
						reader.Read();
						return;

					case @"tblfunc":
						base.ReadXml(reader);
						break;
					default:
						// Non-tblfunc children are read as unknown elements, and only variables
						// named skip or count are kept.
						var o = this.ReadUnknownElement(reader);

						if (o is IVariable variable)
						{
							switch (variable.Name)
							{
								case "skip":
									Skip = o as IVariable<int>;
									break;
								case "count":
									Count = o as IVariable<int>;
									break;
							}
						}
						break;
				}
			}
		}
	}

    /// <summary>
    /// 
    /// </summary>
    public class TableRanking : TableFunction
    {
        /// <summary></summary>
        public TableRanking() : base()
        {
            // Calling Clear gives a new ranking the defaults of top 10.
            Clear();
        }

        /// <summary></summary>
        public IVariable<bool> IsTop { get; set; }
        /// <summary></summary>
        public IVariable<int> Count{ get; set; }

		/// <summary></summary>
		public Column OrderByColumn { get; set; }

		/// <summary></summary>
		public override void Clear()
		{
            // Defaults: IsTop is true and Count is 10, so IsTop and Count hold values after
            // construction and after each read.
            IsTop = new BoolVariable(true);
            Count = new IntVariable(10);

			base.Clear();
		}

		/// <summary></summary>
		/// <param name="writer"></param>
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(@"tableranking");

			if (OrderByColumn != null)
			{
				writer.WriteStartElement(@"orderbycolumn");
				OrderByColumn.WriteXml(writer);
				writer.WriteEndElement();
			}

			// Written without null checks, relying on the constructor and Clear to set both
			// values.
			IsTop.WriteXml(writer, @"top");
			Count.WriteXml(writer, @"count");

			base.WriteXml(writer);

			writer.WriteEndElement();
		}

		/// <summary></summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != @"tableranking")
			{
				throw new Exception(@"Unexpected Node");
			}

			// Restores top true and count 10, which stay in place when the document has no top or
			// count variable.
			Clear();

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				switch (reader.LocalName)
				{
					case @"tableranking":
						reader.Read();
						return;
					case @"orderbycolumn":

						reader.Read();
						// Any column type is accepted here, unlike the MemberColumn cast used for
						// sort columns.
						this.OrderByColumn = ColumnCollection.CreateNewColumn(reader);
						this.OrderByColumn.ReadXml(reader);
						reader.Read();
						break;

					case @"tblfunc":
						base.ReadXml(reader);
						break;
					default:
						// Variables are matched by name. A variable of the wrong type makes the as
						// cast give null.
						var o = this.ReadUnknownElement(reader);

						if (o is IVariable variable)
						{
							switch (variable.Name)
							{
								case "top":
									IsTop = o as IVariable<bool>;
									break;
								case "count":
									Count = o as IVariable<int>;
									break;
							}
						}
						break;
				}
			}
		}
	}
}
