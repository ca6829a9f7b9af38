/*
 * Filter describes a condition on its left dimensions. The condition is a numeric comparison
 * (optionally combined with null), a null-only test, or a text match against a list of patterns.
 * ToString renders the condition for display, and shows {Slice} in place of the value whenever
 * right dimensions exist. WriteXml and ReadXml round-trip everything inside one "filter" element
 * that also carries the base set-function content. GetTextFilterInfo reduces the text settings to
 * a cleaned pattern list plus two flags for the caller.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	public class Filter : SetFunction
	{
		public enum ValueComparisonTypes
		{
			UseValue, UseNull, UseValueAndNull, UseValueOrNull, UseText
		}

		/// <summary>
		/// Every variable gets a non-null default except Value2, so ToString, WriteXml and
		/// GetTextFilterInfo can dereference them on a fresh filter. Value2 stays null until it is
		/// set or read.
		/// </summary>
		public Filter()
		{
			LeftDimensions = new DimensionCollection("LeftDimensions");
			RightDimensions = new DimensionCollection("RightDimensions");

			LeftDimensions.Parent = this;
			RightDimensions.Parent = this;

			FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.EqualTo);
			Value = new DoubleVariable(0.0);
			Value2 = null;
			ValueComparisonType = ValueComparisonTypes.UseValue;

			Texts = new StringArrayVariable(new string[] { });
			SearchType = new SearchStringTypeVariable(SearchStringTypes.Exact);
			CaseSensitivity = new CaseSensitivityVariable(CaseSensitivities.Insensitive);
			AllowNullText = new BoolVariable(false);
		}

		public DimensionCollection LeftDimensions { get; private set; }
		public DimensionCollection RightDimensions { get; private set; }
		public IVariable<ComparisonOperators> FilterOperation { get; set; }
		public IVariable<double> Value { get; set; }
		public IVariable<double> Value2 { get; set; }
		public ValueComparisonTypes ValueComparisonType { get; set; }
		public bool AllowNullComparison { get; set; }
		public IVariable<string[]> Texts { get; set; }
		public IVariable<SearchStringTypes> SearchType { get; set; }
		public IVariable<CaseSensitivities> CaseSensitivity { get; set; }
		public IVariable<bool> AllowNullText { get; set; }

		public override string ToString()
		{
			// Cleared only for UseText. That text already names the search type, so no operator
			// symbol is put in front of it.
			bool isValueTypecomparison = true;
			string CompareOp;
			switch (ValueComparisonType)
			{
				case ValueComparisonTypes.UseValue: CompareOp = Value.ToString(); break;
				case ValueComparisonTypes.UseNull: CompareOp = "Null"; break;
				case ValueComparisonTypes.UseValueAndNull: CompareOp = Value.ToString() + " And Null"; break;
				case ValueComparisonTypes.UseValueOrNull: CompareOp = Value.ToString() + " Or Null"; break;
				case ValueComparisonTypes.UseText: CompareOp = SearchType.ToString() + " " + this.Texts.Value.Join(", "); isValueTypecomparison = false; break;
				default: CompareOp = Value.ToString(); break;
			}

			// Any right dimension replaces the value text with {Slice}, even for UseText. For
			// example, GreaterThan with one right dimension renders as ">{Slice}", and a UseText
			// filter renders as just "{Slice}".
			if (RightDimensions.Count > 0)
            {
				CompareOp = "{Slice}";
			}

			if (isValueTypecomparison)
			{
				return GetOperation(this.FilterOperation.Value) + CompareOp;
			}
			else
			{
				return CompareOp;
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("filter");

			LeftDimensions.WriteXml(writer);
			RightDimensions.WriteXml(writer);

			Value.WriteXml(writer, "Value");
			// Value2 is optional. When it is null no Value2 element is written, and reading that
			// XML into a new filter leaves Value2 null.
			if (Value2 != null)
				Value2.WriteXml(writer, "Value2");
			FilterOperation.WriteXml(writer, "Operation");

			// The enum is stored as its integer, so reordering ValueComparisonTypes would change
			// the meaning of saved files.
			writer.WriteElementString("ValueComparisonType", ((int)ValueComparisonType).ToString());
			writer.WriteElementString("AllowNullComparison", SerialisableObject.BoolToString(AllowNullComparison));

			Texts.WriteXml(writer, "Texts");
			SearchType.WriteXml(writer, "SearchType");
			CaseSensitivity.WriteXml(writer, "CaseSensitivity");
			AllowNullText.WriteXml(writer, "AllowNullText");

			// Base set-function content goes last, still inside the filter element. ReadXml hands
			// it back to the base when it meets a "setfunc" element.
			base.WriteXml(writer);

			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			// The reader must sit on the filter start tag. An empty element leaves every
			// constructor default in place.
			if (reader.LocalName != "filter") throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			// Each case moves the reader forward. The loop ends only at the closing filter tag,
			// which is consumed before returning.
			while (true)
			{
				switch (reader.LocalName)
				{
					case "filter":
						reader.Read();
						return;
					case "LeftDimensions":
						LeftDimensions.ReadXml(reader);
						break;
					case "RightDimensions":
						RightDimensions.ReadXml(reader);
						break;
					// Old files hold these values as plain element content; each is wrapped in a
					// new fixed variable.
					case "Operation": // Backward compatibility
						FilterOperation = new ComparisonOperatorVariable((ComparisonOperators)reader.ReadElementContentAsInt());
						break;
					case "Value":    // Backward compatibility
						Value = new DoubleVariable(reader.ReadElementContentAsDouble());
						break;
					case "Value2":   // Backward compatibility
						Value2 = new DoubleVariable(reader.ReadElementContentAsDouble());
						break;
					// Legacy boolean: true maps to UseNull, false to UseValue.
					case "NullValue":    // Backward compatibility
						bool nullValue = XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString());
						ValueComparisonType = nullValue ? ValueComparisonTypes.UseNull : ValueComparisonTypes.UseValue;
						break;
					case "ValueComparisonType":
						ValueComparisonType = (ValueComparisonTypes)reader.ReadElementContentAsInt();
						break;
					case "AllowNullComparison":
						AllowNullComparison = IsTrue(reader.ReadElementContentAsString());
						break;
					case "setfunc":
						base.ReadXml(reader);
						break;
					default:

						// Any other element is read as a variable and routed by its Name. A result
						// that is not a variable, or has an unlisted name, is dropped.
						IVariable v = ReadUnknownElement(reader) as IVariable;
						if (v != null)
						{
							switch (v.Name)
							{
								case "Value":
									Value = v as IVariable<double>;
									break;
								case "Value2":
									Value2 = v as IVariable<double>;
									break;
								case "Operation":
									FilterOperation = v as IVariable<ComparisonOperators>;
									break;
								case "Texts":
									Texts = v as IVariable<string[]>;
									break;
								case "SearchType":
									SearchType = v as IVariable<SearchStringTypes>;
									break;
								case "CaseSensitivity":
									CaseSensitivity = v as IVariable<CaseSensitivities>;
									break;
								case "AllowNullText":
									AllowNullText = v as IVariable<bool>;
									break;
							}
						}
						break;

				}
			}
		}

		/// <summary>
		/// Maps an operator to the symbol that ToString puts in front of the value. An operator
		/// outside the six listed gives an empty string.
		/// </summary>
		public static string GetOperation(ComparisonOperators op)
		{
			switch (op)
			{
				case ComparisonOperators.EqualTo:
					return "=";
				case ComparisonOperators.GreaterThan:
					return ">";
				case ComparisonOperators.GreaterThanOrEqualTo: return ">=";
				case ComparisonOperators.LessThan: return "<";
				case ComparisonOperators.LessThanOrEqualTo: return "<=";
				case ComparisonOperators.NotEqualTo: return "<>";
			}
			return "";
		}

		/// <summary>
		/// Inverse of the symbol mapping. Any unrecognised string, or null, falls back to EqualTo,
		/// so "!=" yields EqualTo.
		/// </summary>
		public static ComparisonOperators GetOperation(string Operation)
		{
			switch (Operation)
			{
				case "=": return ComparisonOperators.EqualTo;
				case ">": return ComparisonOperators.GreaterThan;
				case ">=": return ComparisonOperators.GreaterThanOrEqualTo;
				case "<": return ComparisonOperators.LessThan;
				case "<=": return ComparisonOperators.LessThanOrEqualTo;
				case "<>": return ComparisonOperators.NotEqualTo;
				default:
					return ComparisonOperators.EqualTo;
			}
		}

		/// <summary>
		/// Nulls are stripped unless AllowNullText is set, then duplicates are removed. For
		/// example, Texts {"a","a",null} with AllowNullText false gives (["a"], false, false). The
		/// second item comes from a local flag, not from the AllowNullComparison property.
		/// </summary>
		public (string[] textPatterns, bool AllowNullComparison, bool over) GetTextFilterInfo()
		{
			bool isNull = AllowNullText.Value;
			string[] texts = this.Texts.Value;
			bool AllowNullComparisonOld = false, over = false;

			if (!isNull && texts.Contains(null))
				texts = texts.Where(t => t != null).ToArray();

			texts = texts.Distinct().ToArray();

			// Only a list that is empty after cleaning sets a flag or substitutes a value. A
			// non-empty list returns with both flags false.
			if (texts.Length == 0)
			{
				//nothing selected
				if (isNull)
				{

					switch (SearchType.Value)
					{
						case SearchStringTypes.Exact:
						case SearchStringTypes.RegularExpression:
							// Exact and regular-expression searches express a null-only filter as
							// a single null pattern. For example, empty Texts with AllowNullText
							// true and Exact gives ([null], false, false).
							texts = new string[] { null };
							break;
						case SearchStringTypes.StartsWith:
						case SearchStringTypes.Contains:
						case SearchStringTypes.EndsWith:
							// Partial-match search types keep the empty list and set the second
							// flag instead.
							AllowNullComparisonOld = true;
							break;
						default:
							// Any other search type sets the third flag.
							over = true;
							break;
					}
				}
				else
				{
					// With nothing selected and nulls not allowed, the result is an empty list
					// with the second flag set.
					AllowNullComparisonOld = true;
				}
			}

			return (texts, AllowNullComparisonOld, over);
		}
	}
}
