/*
 * Base class for readers that pull typed values out of element text through one shared XmlReader.
 * Every helper reads through ReadElementContentAsString, which returns null for an empty element
 * and moves the reader past it, so after any helper the reader sits past the element it read. The
 * TryRead helpers and ParseElementContent set at most one typed output on success and clear the
 * raw string, and they leave the raw text in val when parsing fails. ReadElementContentAsAny
 * guesses a type by trying a number, then a date, then a boolean. All parsing here uses the
 * invariant culture.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Globalization;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Read SOAP response
	/// </summary>
	public abstract class ReaderBase
	{
		/// <summary>
		/// Set by the constructor but not read by any parsing helper here, since they all use the
		/// invariant culture.
		/// </summary>
		protected System.Globalization.CultureInfo _currentCulture;
		/// <summary>
		/// Every helper reads from this reader and moves it forward, so calls must follow the order
		/// of the elements in the document.
		/// </summary>
		protected System.Xml.XmlReader _xmlreader;
		/// <summary>
		/// The Float style allows surrounding white space, a sign, a decimal point and an exponent
		/// but no thousands separators, so "1,234" fails to parse here.
		/// </summary>
		const NumberStyles parseNumberStyles = (NumberStyles.Float & ~NumberStyles.AllowThousands);

		/// <summary>
		/// AS xmla sends most items as strings.  We can attempt parsing and convert to numbers, but beware of rounding!
		/// </summary>
		public bool TryParseStrings {get; set;}

		/// <summary>
		/// String parsing starts off, and callers must switch it on after construction.
		/// </summary>
		internal ReaderBase(CultureInfo currentCulture, XmlReader reader)
		{
			_currentCulture = currentCulture;
			_xmlreader = reader;
            TryParseStrings = false;
        }

		/// <summary>
		/// ReadElementContentAsString() doesn't work with an empty element, ie. <als:value />
		/// This function checks if the element is empty first.
		/// </summary>
		/// <returns></returns>
		protected string ReadElementContentAsString()
		{
			// For an empty element the reader is on the element node itself, so Read moves past
			// it, and returning null lets callers tell an empty element from one with empty text.
			if (_xmlreader.IsEmptyElement) // Not done for MemberValue because many false positives
			{
				_xmlreader.Read();
				return null;
			}
			else
			{
				return _xmlreader.ReadElementContentAsString();
			}
		}

		/// <summary>
		/// On success dbl holds the number and val is set to null; on failure dbl is null and val
		/// keeps the raw text, which is null for an empty element. "NaN" is rejected outright, so
		/// it stays a string. Example: "12.5" gives dbl 12.5, while "1,234" fails and val stays
		/// "1,234".
		/// </summary>
		protected bool TryReadElementContentAsNumber(out string val, out double? dbl)
		{
			val = ReadElementContentAsString();
			
			if (!string.IsNullOrEmpty(val) && val != "NaN"
				&& double.TryParse(val, parseNumberStyles, CultureInfo.InvariantCulture, out double d))
			{
				dbl = d;
                val = null;
                return true;
			}
			dbl = null;
			return false;
		}

		/// <summary>
		/// Same contract as the number helper: on success dt holds the value and val is null,
		/// otherwise dt is null and val keeps the text.
		/// </summary>
		protected bool TryReadElementContentAsDateTime(out string val, out DateTime? dt)
		{
			val = ReadElementContentAsString();
			
			if (!string.IsNullOrEmpty(val)
				&& DateTime.TryParse(val, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
			{
				dt = d;
                val = null;
                return true;
			}
			
			dt = null;
			return false;
        }

		/// <summary>
		/// Only the exact lowercase strings "true" and "false" and the digits "1" and "0" are
		/// accepted; text such as "True" or "yes" fails and stays in val.
		/// </summary>
		protected bool TryReadElementContentAsBoolean(out string val, out bool? b)
		{
			val = ReadElementContentAsString();
			
			if (val == "true" || val == "1")
			{
				b = true;
                val = null;
                return true;
			}
			else if (val == "false" || val == "0")
			{
				b = false;
                val = null;
                return true;
			}
			else
			{
				b = null;
				return false;
			}
		}
        /// <summary>
        /// Reads one element and passes its text on, so at most one output is non-null, and an
        /// empty element leaves all four null.
        /// </summary>
        protected void ReadElementContent(string xsdType, out string val, out double? num, out DateTime? datetime, out bool? bln)
        {
            string strVal = ReadElementContentAsString();
            ParseElementContent(xsdType, strVal, out val, out num, out datetime, out bln);
        }

        /// <summary>
        /// Chooses a parser from the xsd type name; on success only the matching typed output is
        /// set and the method returns early, while a failed parse or an unknown type falls through
        /// and keeps the raw text in val. NumberStyles.Any, unlike the Float style above, accepts
        /// thousands separators and currency symbols, so "1,234" gives 1234 here.
        /// </summary>
        protected void ParseElementContent(string xsdType, string strVal, out string val, out double? num, out DateTime? datetime, out bool? bln)
        {
            val = null; num = null; datetime = null; bln = null;
            switch (xsdType)
            {
                case "xsd:float":
                    // The float is widened to double, so float rounding shows; "0.1" becomes about
                    // 0.100000001.
                    if (float.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out var f))
                    {
                        num = f;
                        return;
                    }
                    break;
                case "xsd:double":
                    if (double.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                    {
                        num = d;
                        return;
                    }
                    break;
                case "xsd:byte":
                case "xsd:unsignedByte":
                    // Values outside 0 to 255 fail this parse and are kept as text.
                    if (byte.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out var b))
                    {
                        num = b;
                        return;
                    }
                    break;
                case "xsd:short":
                case "xsd:unsignedShort":
                    // Parsed as int so that unsignedShort values above 32767 are kept as
                    // numbers.
                    if (int.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out var s))
                    {
                        num = s;
                        return;
                    }
                    break;
                case "xsd:int":
                case "xsd:integer":
                case "xsd:negativeInteger":
                case "xsd:positiveInteger":
                case "xsd:nonNegativeInteger":
                case "xsd:nonPositiveInteger":
                case "xsd:unsignedInt":
                    // Parsed as double so that values outside the int range, for example an
                    // unsignedInt of 3000000000, are kept as numbers.
                    if (double.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out var i))
                    {
                        num = i;
                        return;
                    }
                    break;
                case "xsd:decimal":
                    // Converting to double can drop digits beyond about 15 to 17 significant
                    // digits.
                    if (decimal.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
                    {
                        num = (double)decimalValue;
                        return;
                    }
                    break;
                case "xsd:long":
                case "xsd:unsignedLong":
                    // An unsignedLong above long.MaxValue fails and is kept as text, and longs
                    // beyond 2^53 lose precision once stored as a double.
                    if (long.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out var longValue))
                    {
                        num = longValue;
                        return;
                    }
                    break;
                case "xsd:date":
                case "xsd:dateTime":
                    // With DateTimeStyles.None, a value that carries a zone offset is converted to
                    // local time.
                    if (DateTime.TryParse(strVal, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime))
                    {
                        datetime = dateTime;
                        return;
                    }
                    break;
                case "xsd:boolean":
                    // bool.TryParse accepts "true" and "false" in any case but rejects "1" and
                    // "0", which are therefore checked separately.
                    if (bool.TryParse(strVal, out var boolValue))
                    {
                        bln = boolValue;
                        return;
                    }
                    else
                    {
                        if (strVal == "1")
                        {
                            bln = true;
                            return;
                        }
                        if (strVal == "0")
                        {
                            bln = false;
                            return;
                        }
                    }
                    break;
                default:
                    break;
            }
            // Reached only when no parse succeeded; an empty element passes null here, so every
            // output stays null.
            val = strVal;

        }

        /// <summary>
        /// Type guessing for text that has no declared type. The order is fixed, so "1" becomes the
        /// number 1 and not true, an ISO date string fails as a number and becomes a date, and
        /// "true" becomes a boolean.
        /// </summary>
        protected void ReadElementContentAsAny(out string val, out double? num, out DateTime? datetime, out bool? bln)
        {
            val = null; num = null; datetime = null; bln = null;
            string strVal = ReadElementContentAsString();
            // An empty element leaves all four outputs null.
            if (strVal == null) return;

            if (double.TryParse(strVal, NumberStyles.Any, CultureInfo.InvariantCulture, out double doubleValue))
            {
                num = doubleValue;
                return;
            }

            if (DateTime.TryParse(strVal, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTimeValue))
            {
                datetime = dateTimeValue;
                return;
            }

            if (bool.TryParse(strVal, out var boolValue))
            {
                bln = boolValue;
                return;
            }
            val = strVal;
        }
    }
}
