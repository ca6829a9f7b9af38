/*
 * Converts .NET values into JavaScript or JSON-like source text and parses simple text back.
 * WriteObject is the recursive core: it picks a format by runtime type and descends into
 * dictionaries, two-dimensional object arrays and other enumerables, while WriteJson puts a quoted
 * property name in front of it. Dates become epoch milliseconds or a Date constructor call.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace TalmeVio {

	public static class JavaScript {
		/// <summary>
		/// Converts to UTC first, then subtracts the epoch's ticks, so a moment exactly one day
		/// after the epoch gives 86400000.
		/// </summary>
		public static double DateToMilliseconds(DateTime dt) {
			DateTime epoch = new DateTime(1970, 1, 1);
			DateTime utcTime = dt.ToUniversalTime();
			TimeSpan sinceEpoch = new TimeSpan(utcTime.Ticks - epoch.Ticks);
			return sinceEpoch.TotalMilliseconds;
		}
		public static DateTime MillisecondsToDate(double ms) {
			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// One millisecond is 10000 ticks, and the cast drops any fraction below one tick.
			TimeSpan elapsed = new TimeSpan((long)(ms * 10000.0));
			return epoch.Add(elapsed);
		}
		public static string WriteJsonPropStart(string Property) {
			return "\"" + Property + "\":";
		}
		public static string WriteJson(string Property, object Value) {
			return JavaScript.WriteJsonPropStart(Property) + JavaScript.WriteObject(Value);
		}
		public static string WriteObject(object o) {
			string result;
			if (o == null) {
				result = "null";
			} else if (o is string text) {
				result = text.EscapeString(true);
			} else if (o is double) {
				result = ((double)o).ToString(CultureInfo.InvariantCulture);
			} else if (o is bool) {
				// bool.ToString gives "True" or "False", which lowering turns into the JavaScript
				// literals true and false.
				result = ((bool)o).ToString(CultureInfo.InvariantCulture).ToLower();
			} else if (o is DateTime) {
				result = JavaScript.WriteDate((DateTime)o);
			} else if (o is int) {
				result = ((int)o).ToString(CultureInfo.InvariantCulture);
			} else if (o is long) {
				result = ((long)o).ToString(CultureInfo.InvariantCulture);
			} else if (o is short) {
				result = ((short)o).ToString(CultureInfo.InvariantCulture);
			} else if (o is float) {
				result = ((float)o).ToString(CultureInfo.InvariantCulture);
			} else if (o is decimal) {
				result = ((decimal)o).ToString(CultureInfo.InvariantCulture);
			} else if (o is IDictionary dictionary) {
				StringBuilder stringBuilder = new StringBuilder("{");
				string separator = "";
				foreach (object item in dictionary) {
					DictionaryEntry entry = (DictionaryEntry)item;
					stringBuilder.Append(string.Concat(new string[]
				{
					separator,
					JavaScript.WriteObject(entry.Key),
					":",
					JavaScript.WriteObject(entry.Value)
				}));
					separator = ",";
				}
				stringBuilder.Append("}");
				result = stringBuilder.ToString();
			} else if (o is object[,]) {
				object[,] array = (object[,])o;
				int firstRow = array.GetLowerBound(0);
				int lastRow = array.GetUpperBound(0);
				int firstColumn = array.GetLowerBound(1);
				int lastColumn = array.GetUpperBound(1);
				StringBuilder stringBuilder = new StringBuilder("[");
				string rowSeparator = "";
				for (int i = firstRow; i <= lastRow; i++) {
					stringBuilder.Append(rowSeparator + "[");
					string separator = "";
					for (int j = firstColumn; j <= lastColumn; j++) {
						stringBuilder.Append(separator + JavaScript.WriteObject(array[i, j]));
						separator = ",";
					}
					stringBuilder.Append("]");
					rowSeparator = ",";
				}
				stringBuilder.Append("]");
				result = stringBuilder.ToString();
			} else if (o is IEnumerable) {
				IEnumerable enumerable = (IEnumerable)o;
				StringBuilder stringBuilder = new StringBuilder("[");
				string separator = "";
				foreach (object item in enumerable) {
					stringBuilder.Append(separator + JavaScript.WriteObject(item));
					separator = ",";
				}
				stringBuilder.Append("]");
				result = stringBuilder.ToString();
			} else {
				// Types with no branch, such as byte, are written as the undefined literal.
				result = "undefined";
			}
			return result;
		}
		public static string WriteDate(DateTime dt) {
			// JavaScript months are zero-based, so March gives 2. The time of day is dropped.
			return string.Concat(new string[]
		{
			"new Date(",
			dt.Year.ToString(),
			",",
			(dt.Month - 1).ToString(),
			",",
			dt.Day.ToString(),
			")"
		});
		}
		public static object ReadObject(string s) {
			double number;
			object result;
			// Numbers are tried first, and NumberStyles.Any accepts thousands separators, so
			// "1,000" becomes 1000.0. Next comes a case-insensitive true or false, and any other
			// text stays a string.
			if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out number)) {
				result = number;
			} else {
				bool boolean;
				if (bool.TryParse(s, out boolean)) {
					result = boolean;
				} else {
					result = s;
				}
			}
			return result;
		}
		public static string ToJavaScriptString(this Size sz) {
			// The text form puts a space after the comma, e.g. [640, 480].
			return "[" + sz.Width.ToString(CultureInfo.InvariantCulture) + ", " + sz.Height.ToString(CultureInfo.InvariantCulture) + "]";
		}
		public static string ToJavaScriptString(this SizeF sz) {
			return "[" + sz.Width.ToString(CultureInfo.InvariantCulture) + ", " + sz.Height.ToString(CultureInfo.InvariantCulture) + "]";
		}
		public static string ToJavaScriptString(this Point pt) {
			return "[" + pt.X.ToString(CultureInfo.InvariantCulture) + ", " + pt.Y.ToString(CultureInfo.InvariantCulture) + "]";
		}
		public static string ToJavaScriptString(this PointF pt) {
			return "[" + pt.X.ToString(CultureInfo.InvariantCulture) + ", " + pt.Y.ToString(CultureInfo.InvariantCulture) + "]";
		}
		/// <summary>
		/// These overloads return the pair as an array, which WriteObject writes without the space,
		/// e.g. [640,480].
		/// </summary>
		public static int[] ToJavaScript(this Size sz) {
			return new int[]
		{
			sz.Width,
			sz.Height
		};
		}
		public static float[] ToJavaScript(this SizeF sz) {
			return new float[]
		{
			sz.Width,
			sz.Height
		};
		}
		public static int[] ToJavaScript(this Point pt) {
			return new int[]
		{
			pt.X,
			pt.Y
		};
		}
		public static float[] ToJavaScript(this PointF pt) {
			return new float[]
		{
			pt.X,
			pt.Y
		};
		}
	}
}
