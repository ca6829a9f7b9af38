/*
 * Builds micro-chart members and parses the arguments of worksheet chart functions. A member links
 * to one dimension and holds a single part named "value". That part is either an MDX expression,
 * or an aggregate of an MDX value over a set dimension whose members come from an MDX override.
 * The argument parsers follow a try pattern: on success they return true with the parsed value,
 * and otherwise false with the caller's default. Each argument can be a literal or a reference
 * that is evaluated on the sheet, and the top-left cell is used. The float, long, int and colour
 * readers all go through TryGetArgumentDouble, and the percentage, range-list and normal-band
 * readers go through TryGetArgumentString. The GetFitting helpers pick which value array a given
 * row should use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition.CustomMembers;

namespace TalmeVio.Model
{
	public static class MicroChartBase
	{
		/// <summary>
		/// The part evaluates strValueMDX directly. The unique name is the dimension name plus the
		/// bracketed caption, so "[Product]" and "Sales" give "[Product].[Sales]".
		/// strChartParameters must not be null, because List.AddRange throws on null.
		/// </summary>
		public static MicroChartMemberWithLink CreateMicrochartMemberWithLink(DataEngine oDataEngine, Data.Connection oConn, string strDimensionUniqueName, string strCaption, string strValueMDX, MicroChartTypes ChartType, string[] strChartParameters)
		{
			MicroChartMemberWithLink oMicroChartLink = new MicroChartMemberWithLink() { LinkedDimensions = { strDimensionUniqueName }, LinkedMemberType = LinkedMemberType.Member};

			oMicroChartLink.Caption = strCaption;
			oMicroChartLink.UniqueName = strDimensionUniqueName + ".[" + strCaption + "]";

			MicroChartMemberPart oMicroChartPart = new MicroChartMemberPart();

			oMicroChartPart.Name = "value";
			oMicroChartPart.Expression = new ExpressionMember();
			oMicroChartPart.Expression.ValueExpression = strValueMDX;

			oMicroChartLink.Parts.Add(oMicroChartPart);
			oMicroChartLink.ChartType = (int)ChartType;
			oMicroChartLink.Parameters.AddRange(strChartParameters);
			return oMicroChartLink;
		}

		/// <summary>
		/// This overload aggregates strValueMDX over a set instead of evaluating it directly. The
		/// set is a dimension obtained from InitDimension, whose members are taken from strSetMDX
		/// through the WholeDimension override method.
		/// </summary>
		public static MicroChartMemberWithLink CreateMicrochartMemberWithLink(DataEngine oDataEngine, Data.Connection oConn, string strLinkDimensionUniqueName, string strCaption, string strSetDimension, string strSetMDX, string strValueMDX, MicroChartTypes ChartType, string[] strChartParameters)
		{
			MicroChartMemberWithLink oMicroChartLink = new MicroChartMemberWithLink() { LinkedDimensions = { strLinkDimensionUniqueName }, LinkedMemberType = LinkedMemberType.Member };

			oMicroChartLink.Caption = strCaption;
			oMicroChartLink.UniqueName = strLinkDimensionUniqueName + ".[" + strCaption + "]";

			Dimension oSetDimension = oDataEngine.InitDimension(oConn, strSetDimension);

			oSetDimension.MdxOverrideMethod = MdxOverrideMethods.WholeDimension;
			oSetDimension.MdxOverride = strSetMDX;

			MicroChartMemberPart oMicroChartPart = new MicroChartMemberPart();

			oMicroChartPart.Name = "value";
			oMicroChartPart.Aggregate = new Aggregate();
			oMicroChartPart.Aggregate.AggregateDimensionSelection = oSetDimension;
			oMicroChartPart.Aggregate.ValueExpression = strValueMDX;

			oMicroChartLink.Parts.Add(oMicroChartPart);
			oMicroChartLink.ChartType = (int)ChartType;
			oMicroChartLink.Parameters.AddRange(strChartParameters);
			return oMicroChartLink;
		}

		/// <summary>
		/// Each inner array is converted by the one-dimensional overload. A null outer array
		/// returns null, and a null inner array stays null in the result.
		/// </summary>
		public static T[][] ConvertNullableToNonNullable<T>(T?[][] array) where T : struct
		{
			if (array == null)
			{
				return null;
			}

			T[][] result = new T[array.Length][];
			for (int i = 0; i < array.Length; ++i)
			{
				result[i] = ConvertNullableToNonNullable(array[i]);
			}

			return result;
		}

		/// <summary>
		/// The argument is resolved through TryGetArgumentString, so a cell reference yields that
		/// cell's text. Only text ending in "%" is accepted: "25%" gives 0.25, while a bare "0.25"
		/// returns false with Default.
		/// </summary>
		public static bool TryGetArgumentDoublePercentage(Worksheet sheet, IList<string> Args, int Index, double Default, out double Value)
		{
			string strVal;
			double val;

			if (TryGetArgumentString(sheet, Args, Index, null, out strVal))
			{
				if (!String.IsNullOrEmpty(strVal) && strVal.EndsWith("%"))
				{
					if (Double.TryParse(strVal.Substring(0, strVal.Length - 1), NumberStyles.Any, CultureInfo.InvariantCulture, out val))
					{
						Value = val / 100;
						return true;
					}
				}
			}

			Value = Default;
			return false;
		}

		/// <summary>
		/// A range argument collects every numeric cell in enumeration order and skips the rest. If
		/// no cell is numeric, the method returns false with Default. An argument that is not a
		/// range is treated as a list of numbers.
		/// </summary>
		public static bool TryGetQualititiveRanges(Worksheet sheet, IList<string> Args, int Index, double[] Default, out double[] Values)
		{
			// When Index is past the end of Args the range is null. The string branch then fails
			// as well, so Default is returned.
			Range rngQr = (Index < Args.Count) ? sheet.EvaluateRange(Args[Index]) : null;
			if (rngQr != null)
			{
				List<double> tempRanges = new List<double>();
				foreach (Range r in rngQr)
				{
					if (r.ValueType == CellValueTypes.Number)
						tempRanges.Add((double)r.Value);
				}

				if (tempRanges.Count > 0)
				{
					Values = tempRanges.ToArray();
					return true;
				}
			}
			else
			{
				string strVal;

				if (TryGetArgumentString(sheet, Args, Index, null, out strVal))
				{
					if (!string.IsNullOrEmpty(strVal))
					{
						// Surrounding braces are stripped, so "{10,20,30}" becomes "10,20,30".
						if (strVal.Length > 1 && strVal[0] == '{' && strVal[strVal.Length - 1] == '}')
						{
							strVal = strVal.Substring(1, strVal.Length - 2);
						}

						// Commas take precedence and "#" is used only when no comma is present, as
						// in "10#20#30". Text with neither separator becomes a single item.
						string[] strStrings = strVal.Contains(',') ? strVal.Split(',') : strVal.Split('#');
						Values = new double[strStrings.Length];

						for (int i = 0; i < strStrings.Length; i++)
						{
							double val;
							// An item that is not a number is evaluated as a cell reference, and
							// the top-left cell is used if it is numeric. Otherwise that slot
							// stays 0. The method still returns true when some items fail to
							// parse.
							if (double.TryParse(strStrings[i], NumberStyles.Any, CultureInfo.InvariantCulture, out val))
							{
								Values[i] = val;
							}
							else
							{
								Range rngQrArg = sheet.EvaluateRange(strStrings[i]);

								if (rngQrArg != null)
								{
									rngQrArg = rngQrArg[0, 0];
									if (rngQrArg.ValueType == CellValueTypes.Number)
									{
										Values[i] = (double)rngQrArg.Value;
									}
								}
							}
						}

						return true;

					}
				}
			}

			Values = Default;
			return false;
		}

		//Converts a System.Nullable<T>[] to a T[] replacing any nulls with their default values
		public static T[] ConvertNullableToNonNullable<T>(T?[] array) where T : struct
		{
			if (array == null)
			{
				return null;
			}

			T[] result = new T[array.Length];
			for (int i = 0; i < array.Length; ++i)
			{
				result[i] = array[i] ?? default;
			}
			return result;
		}

		/// <summary>
		/// The array for row i is chosen as follows. With one array, or fewer arrays than rows,
		/// array 0 is shared by every row. With exactly one array per row, array i is used. When
		/// the chosen array's length differs from a non-zero length, only its first value is
		/// returned, so {1,2,3} with length 2 gives {1}. With more than one array and more arrays
		/// than rows, the result is null.
		/// </summary>
		public static double[] GetFittingValueRanges(double[][] valuesArray, int i, int rows, int length)
		{
			double[] values = null;

			if (valuesArray != null)
			{
				if (valuesArray.Length == 1 || valuesArray.Length < rows)
				{
					// If there's only one array to choose from match as many as possible to build gradients for removed rows that 
					// were hidded as duplicates
					if (valuesArray[0].Length == length || length == 0)
						values = valuesArray[0];
					else
						values = new double[] { valuesArray[0][0] };
				}
				else if (valuesArray.Length == rows)
				{
					if (valuesArray[i].Length == length || length == 0)
						values = valuesArray[i];
					else
						values = new double[] { valuesArray[i][0] };
				}
			}

			return values;
		}

		/// <summary>
		/// The row selection matches GetFittingValueRanges, but on a length mismatch the last value
		/// is kept instead, so {1,2,3} with length 2 gives {3}.
		/// </summary>
		public static double[] GetFittingLastValueRanges(double[][] valuesArray, int i, int rows, int length)
		{
			double[] values = null;

			if (valuesArray != null)
			{
				if (valuesArray.Length == 1 || valuesArray.Length < rows)
				{
					// If there's only one array to choose from match as many as possible to build gradients for removed rows that 
					// were hidded as duplicates
					if (valuesArray[0].Length == length || length == 0)
						values = valuesArray[0];
					else
						values = new double[] { valuesArray[0][valuesArray[0].Length - 1] };
				}
				else if (valuesArray.Length == rows)
				{
					if (valuesArray[i].Length == length || length == 0)
						values = valuesArray[i];
					else
						values = new double[] { valuesArray[i][valuesArray[i].Length - 1] };
				}
			}

			return values;
		}

		/// <summary>
		/// This overload uses the same selection and the same first-value fallback as the
		/// four-argument GetFittingValueRanges.
		/// </summary>
		public static double[] GetFittingValueRanges(double[][] valuesArray, int i, int rows, int length, double defaultValue)
		{
			double[] values = null;

			if (valuesArray != null)
			{
				if (valuesArray.Length == 1 || valuesArray.Length < rows)
				{
					// If there's only one array to choose from match as many as possible to build gradients for removed rows that 
					// were hidded as duplicates
					if (valuesArray[0].Length == length || length == 0)
						values = valuesArray[0];
					else
						values = new double[] { valuesArray[0][0] };
				}
				else if (valuesArray.Length == rows)
				{
					if (valuesArray[i].Length == length || length == 0)
						values = valuesArray[i];
					else
						values = new double[] { valuesArray[i][0] };
				}
			}

			return values;
		}

		public static bool TryGetArgumentNormalBand(Worksheet sheet, IList<string> Args, int Index, out bool UseStdDev, out double[][] NormalValues)
		{
			UseStdDev = false;
			NormalValues = null;
			double val;
			string strVal;

			// The default of "" makes a missing argument fall into the empty-string case of the
			// caller's logic, but TryGetArgumentString still reports false, so the method returns
			// here.
			if (!TryGetArgumentString(sheet, Args, Index, "", out strVal))
				return false;

			if (strVal != "")
			{
				NormalValues = new double[1][];
				NormalValues[0] = new double[1];
				const char DELIMITER = '\\';

				// Backslashes are removed anywhere in the text before the prefix checks.
				strVal = strVal.Replace(DELIMITER.ToString(), "");

				if (strVal.StartsWith(@"@AVG") || strVal.ToLower().StartsWith("average"))
				{
					UseStdDev = true;
					//Can do @AVG#StDevMultiplier
					if (strVal.Length == 4)
					{
						NormalValues[0][0] = 0;
					}
					else //Should be at position 4
					{
						if (strVal.ToLower().StartsWith("average") && strVal.Length > 7)
						{
							if (Double.TryParse(strVal.Substring(7), NumberStyles.Any, CultureInfo.InvariantCulture, out val))
							{
								NormalValues[0][0] = val;
							}
						}
						else if (Double.TryParse(strVal.Substring(4), NumberStyles.Any, CultureInfo.InvariantCulture, out val))
						{
							NormalValues[0][0] = val;
						}
					}
				}
				else
				{
					if (Double.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
					{
						NormalValues[0][0] = val;
					}
					else
					{
						NormalValues = null;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// A double-quoted literal loses its outer quotes, and any inner quote is doubled, so "a"b"
		/// becomes a""b. Any other argument is evaluated as a range. For the top-left cell, a text
		/// cell gives its raw value and any other cell gives its displayed Text. If the argument is
		/// not a range, its own text is returned. An index out of range, an empty argument or a
		/// null argument gives false with Default.
		/// </summary>
		public static bool TryGetArgumentString(Worksheet sheet, IList<string> Args, int Index, string Default, out string Value)
		{
			if (Index < Args.Count && Args[Index] != "")
			{
				Value = Args[Index];
				if (Value != null)
				{
					if (Value.StartsWith("\"") && Value.EndsWith("\"") && Value.Length > 1)
						Value = Value.Substring(1, Value.Length - 2).Replace("\"", "\"\"");
					else
					{
						Range rngStringArg = sheet.EvaluateRange(Value);
						if (rngStringArg != null)
						{
							rngStringArg = rngStringArg[0, 0];
							if (rngStringArg.ValueType == CellValueTypes.Text)
							{
								Value = (string)rngStringArg.Value;
							}
							else
							{
								Value = rngStringArg.Text;
							}
						}
					}

					return true;
				}
			}

			Value = Default;
			return false;
		}

		/// <summary>
		/// Three interpretations are tried in order: a plain invariant-culture number, then a
		/// number with a trailing percent ("12.5%" gives 0.125), then a reference whose top-left
		/// cell is numeric.
		/// </summary>
		public static bool TryGetArgumentDouble(Worksheet sheet, IList<string> Args, int Index, double Default, out double Value)
		{
			if (Index < Args.Count)
			{
				string argValue = Args[Index];

				if (!string.IsNullOrEmpty(argValue))
				{
					if (Double.TryParse(argValue, NumberStyles.Any, CultureInfo.InvariantCulture, out Value))
						return true;

					if (argValue.EndsWith("%") && Double.TryParse(argValue.TrimEnd('%'), NumberStyles.Any, CultureInfo.InvariantCulture, out Value))
					{
						Value /= 100.0;

						return true;
					}

					Range rngDoubleArg = sheet.EvaluateRange(argValue);
					if (rngDoubleArg != null)
					{
						rngDoubleArg = rngDoubleArg[0, 0];
						if (rngDoubleArg.ValueType == CellValueTypes.Number)
						{
							Value = (double)rngDoubleArg.Value;
							return true;
						}
					}
				}
			}

			Value = Default;
			return false;
		}

		/// <summary>
		/// Values always has Count elements. A single number fills every slot, so "3" with Count 4
		/// gives {3,3,3,3}. A range fills slots from cells in enumeration order up to Count.
		/// Non-numeric cells and slots past the range's size get Default, so two numeric cells with
		/// Count 4 give {a,b,Default,Default}. The result is true even when some slots used
		/// Default.
		/// </summary>
		public static bool TryGetArgumentDoubleArray(Worksheet sheet, IList<string> Args, int Index, double Default, int Count, out double[] Values)
		{
			Values = new double[Count];

			if (Index < Args.Count)
			{
				string argValue = Args[Index];

				if (!string.IsNullOrEmpty(argValue))
				{
					double val;
					int i;

					if (Double.TryParse(argValue, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
					{
						for (i = 0; i < Count; i++)
						{
							Values[i] = val;
						}

						return true;
					}

					Range rngDoubleArray = sheet.EvaluateRange(argValue);
					if (rngDoubleArray != null)
					{
						int j = 0;
						foreach (Range r in rngDoubleArray)
						{
							Values[j] = r.ValueType == CellValueTypes.Number ? (double)r.Value : Default;
							j++;
							if (j == Count)
								break;
						}

						for (i = j; i < Count; i++)
						{
							Values[i] = Default;
						}

						return true;

					}
				}
			}

			for (int i = 0; i < Count; i++)
			{
				Values[i] = Default;
			}

			return false;
		}

		public static bool TryGetArgumentFloat(Worksheet sheet, IList<string> Args, int Index, float Default, out float Value)
		{
			if (TryGetArgumentDouble(sheet, Args, Index, 0.0, out double temp_val))
			{
				Value = (float)temp_val;
				return true;
			}

			Value = Default;
			return false;
		}

		/// <summary>
		/// The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
		/// </summary>
		public static bool TryGetArgumentLong(Worksheet sheet, IList<string> Args, int Index, long Default, out long Value)
		{
			if (TryGetArgumentDouble(sheet, Args, Index, 0.0, out double temp_val))
			{
				Value = (long)temp_val;
				return true;
			}

			Value = Default;
			return false;
		}

		/// <summary>
		/// The cast truncates toward zero, just as in TryGetArgumentLong.
		/// </summary>
		public static bool TryGetArgumentInt(Worksheet sheet, IList<string> Args, int Index, int Default, out int Value)
		{
			if (TryGetArgumentDouble(sheet, Args, Index, 0.0, out double temp_val))
			{
				Value = (int)temp_val;
				return true;
			}

			Value = Default;
			return false;
		}

		/// <summary>
		/// Parsed values from 0 to 99 have 0x1000000 added, so 5 becomes 0x1000005. Values of 100
		/// or more have 100 subtracted, so 105 becomes 5. Negative values pass through unchanged,
		/// and Default is returned without this mapping.
		/// </summary>
		public static bool TryGetArgumentColorInt(Worksheet sheet, IList<string> Args, int Index, int Default, out int Value)
		{
			if (TryGetArgumentInt(sheet, Args, Index, Default, out int Val))
			{
				Value = Val;
				if (Value >= 0 && Value < 100)
				{
					Value = Value + 0x1000000;
				}
				else if (Value >= 100)
				{
					Value = Value - 100;
				}
				return true;
			}

			Value = Default;
			return false;
		}
	}
}
