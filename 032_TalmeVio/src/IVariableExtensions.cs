/*
 * Extension helpers that read an IVariable's UnderlyingValue as an array, wrapping a single value
 * when needed, or turn its BoxedValue into text.
 */
using System;
using System.Linq;

namespace TalmeVio {

	public static class IVariableExtensions {
		public static T[] GetValuesOfType<T>(this IVariable v) {
			Object value = v.UnderlyingValue;
			if (value is T[] values) {
				return values;
			}
			if (value is Array array) {
				// Elements that are not T are dropped, so a mixed array yields only its T items.
				return array.OfType<T>().ToArray();
			}
			// A null or non-T single value gives an empty array.
			if (!(value is T)) {
				return new T[0];
			}
			return new T[]
		{
			(T)value
		};
		}
		public static Array GetValuesArray(this IVariable v) {
			Object underlyingValue = v.UnderlyingValue;
			Array array = underlyingValue as Array;
			Array result;
			if (array == null) {
				result = new Object[] { underlyingValue };
			} else {
				result = array;
			}
			return result;
		}
		public static string GetFormattedValue(this IVariable v) {
			Object boxedValue = v.BoxedValue;
			string result;
			if (boxedValue == null) {
				result = null;
			} else {
				result = boxedValue.ToString();
			}
			return result;
		}
	}
}
