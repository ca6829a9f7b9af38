using System;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Relational
	{
	#region Parameters
	[DebuggerDisplay("{Name} = {ValueBoxed}")]
	public class Parameter : SerialisableObject
		{
		public enum ValueSelectionTypes
			{
			FreeText,
			ListItem,
			Hierarchy,
			DateRange
			}

		public enum MultiValueTypes
			{
			None,
			InClause,
			Table
			}

		public ValueSelectionTypes ValueSelectionType { get; set; }
		public MultiValueTypes MultiValue { get; set; }

		/// <summary> The variable to bind to in LX
		/// For creation and save, this should be null (or empty)
		/// </summary>
		public IVariable Variable { get; set; }

		/// <summary> The name to bind to in LXRs.  This is effectively a pass through to Variale.Name
		/// For creation and save, this should be empty or null
		/// </summary>
		public string Name { get { return Variable?.Name; } set { Variable.Name = value; } }

		/// <summary>
		/// Unlike Name, this getter does not check Variable for null.
		/// </summary>
		public object ValueBoxed { get { return Variable.BoxedValue; } }

		/// <summary> The caption to display in the prompt.  This can include references to external variables.
		/// For creation and save, this should be empty
		/// </summary>
		public string Caption { get; set; }

		/// <summary> This is used for making cascading query lists. When this parameter changes, the query for the 
		/// other parameter is re-evaluated
		/// </summary>
		public string RelatedVariable { get; set; }

		/// <summary> This is the query for generating a list of possible values.  For parameters of type ListItem,
		/// this should be a user query.  For parameters of type Hierarchy, this should be a member query.
		/// If left empty for a parameter of type Hierarchy then the query is generated automatically.
		/// For parameters of type FreeText, this is ignored.
		/// </summary>
		public string ValueQuery { get; set; }

		/// <summary> Applies to Hierarchy parameters only. </summary>
		public bool LoadOnDemand { get; set; }
		/// <summary>Applies to Hierarchy parameters which are LoadOnDemand.</summary>
		public string OnDemandParameter { get; set; }

		public string DependsOnVariable { get; set;	}

		public Parameter()
			{ }

		public Parameter(IVariable v)
			{
			Variable = v;
			}

		#region File I/O

		public override void WriteXml(System.Xml.XmlWriter writer)
			{
			writer.WriteStartElement("param");
			// Enums are written as integers, so reordering or inserting members of MultiValueTypes
			// or ValueSelectionTypes changes the meaning of files already saved.
			writer.WriteAttributeString("multivalue", ((int)MultiValue).ToString());
			writer.WriteAttributeString("valueselectiontype", ((int)ValueSelectionType).ToString());

			(Variable as System.Xml.Serialization.IXmlSerializable).WriteXml(writer);

			writer.WriteElementString("valuequery", ValueQuery);
			writer.WriteElementString("caption", Caption);
			writer.WriteElementString("relatedvariable", RelatedVariable);
			// Written through BoolToString and read back through IsTrue, so the two must agree on
			// the text used for true.
			writer.WriteElementString("loadondemand", BoolToString(LoadOnDemand));
			writer.WriteElementString("ondemandparameter", OnDemandParameter);
			writer.WriteElementString("dependsonvariable", DependsOnVariable);

			writer.WriteEndElement();
			}

		public override void ReadXml(System.Xml.XmlReader reader)
			{
			if (reader.LocalName != "param")
				throw new Exception("Unexpected Node");

			// IsEmptyElement must be captured before the attribute loop, because the loop moves
			// the reader onto the attributes.
			bool isEmpty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
				{
				switch (reader.Name)
					{
					// The older ismultivalue attribute maps a true value to InClause and anything
					// else to None. A multivalue attribute later in the same element overrides it.
					case "ismultivalue":		MultiValue = IsTrue(reader.Value) ? MultiValueTypes.InClause : MultiValueTypes.None; break;
					case "multivalue":			MultiValue = (MultiValueTypes)int.Parse(reader.Value); break;
					case "valueselectiontype":	ValueSelectionType = (ValueSelectionTypes)int.Parse(reader.Value); break;
					}
				}

			// A self-closing param element carries only its attributes. Reading once moves past
			// it, so the caller resumes at the next node.
			if (isEmpty)
				{
				reader.Read();
				return;
				}

			reader.Read();
			while (true)
				{
				switch (reader.LocalName)
					{
					// Reaching the closing param tag ends the loop; reading past it leaves the
					// reader on the node after this parameter. Any element without a named case is
					// handed to ReadUnknownElement and taken as the variable.
					case "param":				reader.Read(); return;

					case "valuequery":			ValueQuery = reader.ReadElementContentAsString(); break;
					case "caption":				Caption = reader.ReadElementContentAsString(); break;
					case "relatedvariable":		RelatedVariable = reader.ReadElementContentAsString(); break;
					case "loadondemand":		LoadOnDemand = IsTrue(reader.ReadElementContentAsString()); break;
					case "ondemandparameter":	OnDemandParameter = reader.ReadElementContentAsString(); break;
					case "dependsonvariable":	DependsOnVariable = reader.ReadElementContentAsString(); break;

					default:					Variable = ReadUnknownElement(reader) as IVariable; break;

					}
				}
			}

		#endregion File I/O
		}
	#endregion Parameters

	#region ParameterCollection
	public class ParameterCollection : SerialisableObjectCollection<Parameter>
		{
		public ParameterCollection() : base("params")
			{ }

		public Parameter this[string name]
			{
			// Returns the first parameter whose name matches, or null when none does. Parameters
			// without a variable have a null Name and match only a null name.
			get { return this.FirstOrDefault( p => p.Name == name); }
			}
		}

	#endregion ParameterCollection
	}
