using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace TalmeVio {

	public static class JavaScript {
		public static double DateToMilliseconds(DateTime dt) {
			DateTime dt2 = new DateTime(1970, 1, 1);
			DateTime dateTime = dt.ToUniversalTime();
			// Local times are converted to UTC first; the epoch itself is treated as unspecified
			// kind, so no offset is applied to it.
			TimeSpan timeSpan = new TimeSpan(dateTime.Ticks - dt2.Ticks);
			return timeSpan.TotalMilliseconds;
		}
		public static DateTime MillisecondsToDate(double ms) {
			DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// One millisecond is 10,000 ticks; the fractional part below one tick is truncated by
			// the long cast.
			TimeSpan ts = new TimeSpan((long)(ms * 10000.0));
			return dateTime.Add(ts);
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
				// Strings are escaped before being emitted; the true flag is passed through to
				// EscapeString.
				result = text.EscapeString(true);
			} else if (o is double) {
				double num = (double)o;
				result = num.ToString(CultureInfo.InvariantCulture);
			} else if (o is bool) {
				bool flag = (bool)o;
				// bool.ToString gives "True" or "False", which is lowered to match JavaScript
				// literals.
				result = flag.ToString(CultureInfo.InvariantCulture).ToLower();
			} else if (o is DateTime) {
				DateTime dt = (DateTime)o;
				result = JavaScript.WriteDate(dt);
			} else if (o is int) {
				int num2 = (int)o;
				result = num2.ToString(CultureInfo.InvariantCulture);
			} else if (o is long) {
				long num3 = (long)o;
				result = num3.ToString(CultureInfo.InvariantCulture);
			} else if (o is short) {
				short num4 = (short)o;
				result = num4.ToString(CultureInfo.InvariantCulture);
			} else if (o is float) {
				float num5 = (float)o;
				result = num5.ToString(CultureInfo.InvariantCulture);
			} else if (o is decimal) {
				decimal num6 = (decimal)o;
				result = num6.ToString(CultureInfo.InvariantCulture);
			} else if (o is IDictionary dictionary) {
				StringBuilder stringBuilder = new StringBuilder("{");
				string text2 = "";
				foreach (object obj in dictionary) {
					DictionaryEntry dictionaryEntry = (DictionaryEntry)obj;
					// Keys go through WriteObject as well, so a numeric key is written unquoted,
					// e.g. {1:"a"}.
					stringBuilder.Append(string.Concat(new string[]
				{
					text2,
					JavaScript.WriteObject(dictionaryEntry.Key),
					":",
					JavaScript.WriteObject(dictionaryEntry.Value)
				}));
					text2 = ",";
				}
				stringBuilder.Append("}");
				result = stringBuilder.ToString();
			} else if (o is object[,]) {
				object[,] array = (object[,])o;
				int lowerBound = array.GetLowerBound(0);
				int upperBound = array.GetUpperBound(0);
				int lowerBound2 = array.GetLowerBound(1);
				int upperBound2 = array.GetUpperBound(1);
				StringBuilder stringBuilder2 = new StringBuilder("[");
				string text3 = "";
				for (int i = lowerBound; i <= upperBound; i++) {
					stringBuilder2.Append(text3 + "[");
					string text4 = "";
					for (int j = lowerBound2; j <= upperBound2; j++) {
						stringBuilder2.Append(text4 + JavaScript.WriteObject(array[i, j]));
						text4 = ",";
					}
					stringBuilder2.Append("]");
					text3 = ",";
				}
				stringBuilder2.Append("]");
				result = stringBuilder2.ToString();
			} else if (o is IEnumerable) {
				IEnumerable enumerable = (IEnumerable)o;
				StringBuilder stringBuilder3 = new StringBuilder("[");
				string text5 = "";
				foreach (object o2 in enumerable) {
					stringBuilder3.Append(text5 + JavaScript.WriteObject(o2));
					text5 = ",";
				}
				stringBuilder3.Append("]");
				result = stringBuilder3.ToString();
			} else {
				// Unhandled types emit the JavaScript undefined literal, which is not valid JSON.
				result = "undefined";
			}
			return result;
		}
		/// <summary>
		/// JavaScript months are zero-based, so 15 March 2024 becomes new Date(2024,2,15); the time
		/// of day is dropped.
		/// </summary>
		public static string WriteDate(DateTime dt) {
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
			double num;
			object result;
			// Numbers win over booleans, and NumberStyles.Any also accepts thousands separators
			// and currency symbols in the invariant culture.
			if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out num)) {
				result = num;
			} else {
				bool flag;
				if (bool.TryParse(s, out flag)) {
					result = flag;
				} else {
					result = s;
				}
			}
			return result;
		}
		public static string ToJavaScriptString(this Size sz) {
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
