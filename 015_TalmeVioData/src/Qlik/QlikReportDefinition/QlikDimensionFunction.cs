/*
 * Carries a Qlik hypercube dimension definition together with named variables that drive parts of
 * it. Convert builds one from a report set function: a ranking, a filter, or a ranking-type subset
 * grouping. UpdateDef writes the current variable values into the definition. The XML methods
 * store the definition as JSON alongside the variable dictionary.
 */
namespace TalmeVio.Data.Qlik.QlikReportDefinition
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using global::Qlik.Engine;
	using global::Qlik.Sense.Client.Visualizations;
	using TalmeVio.Data;
	using TalmeVio.Data.Qlik;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Xml;
	using TalmeVio.Xml.Serialization;

	public class QlikDimensionFunction : SetFunction, IVariableDrivenObject
	{
		public QlikDimensionFunction()
			: base()
		{
			// Created here, so ReadXml and UpdateDef always have a dictionary to fill and walk.
			Variables = new Dictionary<string, IVariable>();
		}

		public HyperCubeDimensionDef QlikDimensionDef { get; set; }

		public Dictionary<string, IVariable> Variables { get; private set; }

		public void UpdateDef()
		{
			// Keys are property paths into QlikDimensionDef. If a case's when-guard fails because
			// the variable holds a different value type, control drops to default, which handles
			// only sort-criteria keys, so that variable is skipped.
			foreach (var variablePair in this.Variables)
			{
				switch (variablePair.Key)
				{
					case "Def.AutoSort" when variablePair.Value is IVariable<bool> autoSort:
						this.QlikDimensionDef.Def.AutoSort = autoSort.Value;
						break;
					case "OtherTotalSpec.OtherLimit":
						this.QlikDimensionDef.OtherTotalSpec.OtherLimit = QlikConvertor.VariableToValueExpr(variablePair.Value);
						break;
					case "OtherTotalSpec.OtherCounted":
						this.QlikDimensionDef.OtherTotalSpec.OtherCounted = QlikConvertor.VariableToValueExpr(variablePair.Value);
						break;
					case "OtherTotalSpec.OtherLimitMode" when variablePair.Value is IVariable<TalmeVio.ComparisonOperators> otherLimitMode:
						this.QlikDimensionDef.OtherTotalSpec.OtherLimitMode = QlikConvertor.Convert(otherLimitMode);
						break;
					default:
						if (variablePair.Key.StartsWith("Def.SortCriterias"))
						{
							// For example, with Def.SortCriterias[2].Expression the text between
							// the brackets is 2 and the key ends with Expression, so the third
							// sort criterion's Expression is replaced. Keys naming any other
							// criterion property are ignored.
							var indexStart = variablePair.Key.IndexOf("[") + 1;
							var indexEnd = variablePair.Key.IndexOf("]");
							if (int.TryParse(variablePair.Key.Substring(indexStart, indexEnd - indexStart), out var scIdx) && variablePair.Key.EndsWith("Expression"))
								this.QlikDimensionDef.Def.SortCriterias.ToArray()[scIdx].Expression = QlikConvertor.VariableToValueExpr(variablePair.Value);
						}
						break;
				}
			}
		}

		/// <inheritdoc />
		public IEnumerable<IVariable> GetDrivingVariables()
		{
			return this.Variables.Values;
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("qlikdimfunc");
			writer.WriteElementString("qlikdimdef", DataAccessor.GetJson(this.QlikDimensionDef, false));
			writer.WriteVariableDictionary(this.Variables, "variables");
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "qlikdimfunc")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			bool done = false;
			while (!done)
			{
				switch (reader.LocalName)
				{
					case "qlikdimfunc": reader.Read(); done = true; break;
					case "qlikdimdef": this.QlikDimensionDef = DataAccessor.FromJson<HyperCubeDimensionDef>(reader.ReadElementContentAsString()); break;
					case "variables": this.ReadVariableDictionary(reader, this.Variables, "variables"); break;
					case "setfunc": base.ReadXml(reader); break;
					default: base.ReadUnknownElement(reader); break;
				}
			}

		}

		public static QlikDimensionFunction Convert(SetFunction oSetFunc)
		{
			if (oSetFunc is SubsetGrouping subsetGrouping)
			{
				// Only ranking groupings are supported. The ranking is converted first, then its
				// other bucket is switched back on and labelled with the grouping's caption.
				var qlikDimensionFunction = subsetGrouping.Type == SubsetGrouping.SubsetGroupingTypes.Ranking 
					? QlikDimensionFunction.Convert(subsetGrouping.Ranking) 
					: throw new NotImplementedException();
				qlikDimensionFunction.QlikDimensionDef.OtherTotalSpec.SuppressOther = false;
				qlikDimensionFunction.QlikDimensionDef.OtherLabel = subsetGrouping.AggregateMemberCaption;
				return qlikDimensionFunction;
			}
			else if (oSetFunc is Ranking ranking)
			{
				QlikDimensionFunction qlikDimensionFunction = new QlikDimensionFunction();
				// A ranking keeps a counted number of values with totals off. It sorts descending
				// for a top ranking and ascending otherwise, and SuppressOther hides the values
				// left over.
				qlikDimensionFunction.QlikDimensionDef = new HyperCubeDimensionDef
				{
					NullSuppression = ranking.ExcludeNulls,
					OtherTotalSpec = new OtherTotalSpecProp
					{
						SuppressOther = true,
						TotalMode = TotalMode.TOTAL_OFF,
						OtherMode = OtherMode.OTHER_COUNTED,
						OtherSortMode = ranking.IsTop.Value ? OtherSortMode.OTHER_SORT_DESCENDING : OtherSortMode.OTHER_SORT_ASCENDING,
						OtherCounted = QlikConvertor.VariableToValueExpr(ranking.Count)
					}
				};

				return qlikDimensionFunction;

			}
			else if (oSetFunc is Filter filter)
			{
				QlikDimensionFunction qlikDimensionFunction = new QlikDimensionFunction();
				// A filter instead limits values by comparing them with filter.Value, using the
				// converted operator under OTHER_ABS_LIMITED.
				qlikDimensionFunction.QlikDimensionDef = new HyperCubeDimensionDef
				{
					OtherTotalSpec = new OtherTotalSpecProp
					{
						SuppressOther = true,
						TotalMode = TotalMode.TOTAL_OFF,
						OtherMode = OtherMode.OTHER_ABS_LIMITED,
						OtherLimitMode = QlikConvertor.Convert(filter.FilterOperation),
						OtherLimit = QlikConvertor.VariableToValueExpr(filter.Value)
					}
				};

				return qlikDimensionFunction;
			}

			// Any other set function type is rejected.
			throw new NotImplementedException();
		}
	}
}
