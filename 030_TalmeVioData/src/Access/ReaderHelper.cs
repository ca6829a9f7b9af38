/*
 * Classifies column types and cell values into DataTypes values (Numeric, DateTime, Boolean or
 * Other) and converts cells into nullable double, DateTime, bool or string. Type descriptions can
 * come as XSD names, OLE DB type codes or names, vendor SQL type names or CLR Types. Each family
 * has its own classifier, and each checks numeric first, then date/time, then boolean, before
 * falling back to Other. The value helpers return null instead of throwing when a value is missing
 * or cannot be read. String parsing uses the invariant culture unless the caller passes a culture.
 */
using System;
using System.Globalization;

namespace TalmeVio.Data.Access
{
    public static class ReaderHelper
    {
        /// <summary>
        /// Matching is exact and case-sensitive on the prefixed name, so "xsd:int" is Numeric but
        /// "int" or "xs:int" fall through to Other.
        /// </summary>
        public static DataTypes GetXsdDataType(string xsdType)
        {
            if (IsXsdTypeNumeric(xsdType))
            {
                return DataTypes.Numeric;
            }

            if (IsXsdTypeDateTime(xsdType))
            {
                return DataTypes.DateTime;
            }
            if (IsXsdTypeBoolean(xsdType))
            {
                return DataTypes.Boolean;
            }

            return DataTypes.Other;
        }

        /// <summary>
        /// Holds the same sixteen numeric names that GetTypeFromXsdType maps to CLR numeric types,
        /// so the two lists must be changed together.
        /// </summary>
        public static bool IsXsdTypeNumeric(string xsdType)
        {
            return (xsdType == "xsd:byte" ||
                    xsdType == "xsd:decimal" ||
                    xsdType == "xsd:double" ||
                    xsdType == "xsd:float" ||
                    xsdType == "xsd:int" ||
                    xsdType == "xsd:integer" ||
                    xsdType == "xsd:long" ||
                    xsdType == "xsd:negativeInteger" ||
                    xsdType == "xsd:nonNegativeInteger" ||
                    xsdType == "xsd:nonPositiveInteger" ||
                    xsdType == "xsd:positiveInteger" ||
                    xsdType == "xsd:short" ||
                    xsdType == "xsd:unsignedByte" ||
                    xsdType == "xsd:unsignedInt" ||
                    xsdType == "xsd:unsignedLong" ||
                    xsdType == "xsd:unsignedShort");
        }

        /// <summary>
        /// Date-only and date-with-time names both count as DateTime, while "xsd:time" is not
        /// listed and is classified as Other.
        /// </summary>
        public static bool IsXsdTypeDateTime(string xsdType)
        {
            return (xsdType == "xsd:dateTime" ||
                    xsdType == "xsd:date"); 
        }

        public static bool IsXsdTypeBoolean(string xsdType)
        {
            return (xsdType == "xsd:boolean");
        }

        /// <summary>
        /// Maps an XSD name to the CLR type that holds its values. The unbounded XSD integer kinds
        /// become fixed-width types: "xsd:integer" and "xsd:negativeInteger" give int, and
        /// "xsd:positiveInteger" gives uint, so their range is that of the chosen type. Any name
        /// that is not listed, including null, yields string, the same as "xsd:string".
        /// </summary>
        public static Type GetTypeFromXsdType(string xsdType)
        {
            //https://www.w3schools.com/xml/schema_dtypes_numeric.asp
            switch (xsdType) 
            {
                case "xsd:byte":
                    return typeof(byte);
                case "xsd:decimal":
                    return typeof(decimal);
                case "xsd:double":
                    return typeof(double);
                case "xsd:float":
                    return typeof(float);
                case "xsd:int":
                    return typeof(int);                   
                case "xsd:integer":
                    return typeof(int);
                case "xsd:long":
                    return typeof(long);
                case "xsd:negativeInteger":
                    return typeof(int);
                case "xsd:nonNegativeInteger":
                    return typeof(uint);
                case "xsd:nonPositiveInteger":
                    return typeof(int);
                case "xsd:positiveInteger":
                    return typeof(uint);
                case "xsd:short":
                    return typeof(short);
                case "xsd:unsignedByte":
                    return typeof(byte);
                case "xsd:unsignedInt":
                    return typeof(uint);
                case "xsd:unsignedLong":
                    return typeof(ulong);
                case "xsd:unsignedShort":
                    return typeof(ushort);
                case "xsd:dateTime":
                case "xsd:date":
                    return typeof(DateTime);
                case "xsd:boolean":
                    return typeof(bool);
                case "xsd:string":
                    return typeof(string);
            }

            return typeof(string);
        }
        
        /// <summary>
        /// Sorts a boxed value into one of the out parameters by its exact runtime type and returns
        /// which one was filled. Every out value is reset first, so the ones not chosen hold 0.0,
        /// false, DateTime.MinValue and null.
        /// </summary>
        public static DataTypes GetValue(object o, out double d, out bool b, out DateTime dt, out string s)
        {
                d = 0.0;
                b = false;
                dt = DateTime.MinValue;
                s = null;
                // Null and DBNull give Other with s left null, which lets callers tell them apart
                // from a real Other value, whose s is set.
                if (o == null || o == DBNull.Value)
                {
                    return DataTypes.Other;
                }
                        
                // These are exact type tests, not "is", so each numeric CLR type needs its own
                // branch. All numeric types are widened to double: a long 7 gives d = 7.0 and
                // Numeric, while longs above 2^53 lose precision in d.
                if (o.GetType() == typeof(double)) 
                {
                    d = (double)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(decimal))
                {
                    d = (double)(decimal)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(float))
                {
                    d = (float)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(short))
                {
                    d = (short)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(int))
                {
                    d = (int)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(long))
                {
                    d = (long)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(ushort))
                {
                    d = (ushort)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(uint))
                {
                    d = (uint)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(ulong))
                {
                    d = (ulong)o;
                    return DataTypes.Numeric;
                }
                if (o.GetType() == typeof(bool))
                {
                    b = (bool)o;
                    return DataTypes.Boolean;
                }
                if (o.GetType() == typeof(DateTime))
                {
                    dt = (DateTime)o;
                    return DataTypes.DateTime;
                }

                // Any type not tested above, including byte and string, is reported as Other with
                // its ToString text in s.
                s = o.ToString();
                return DataTypes.Other;
        }

        public static double? GetNumber(object o)
        {
            return GetNumber(o, CultureInfo.InvariantCulture);
        }

        public static double? GetNumber(object o, CultureInfo culture)
        {
            if (o == null || o == DBNull.Value)
            {
                return null;
            }
            
            if (o is IConvertible)
            {
                try
                {
                    return ((IConvertible)o).ToDouble(culture);
                }
                catch (FormatException)
                {
                    return null;
                }
                catch (InvalidCastException)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Text is parsed with DateTime.TryParse under the invariant culture, whatever culture the
        /// caller uses elsewhere.
        /// </summary>
        public static DateTime? GetDateTime(object o)
        {
            if (o == null || o == DBNull.Value)
            {
                return null;
            }

            if (o.GetType() == typeof(DateTime))
            {
                return (DateTime)o;
            }

            // A double is read as an OLE Automation date: a count of days, with the fraction
            // giving the time of day. FromOADate throws for values outside its supported range
            // instead of returning null.
            if (o.GetType() == typeof(double))
            {
                return DateTime.FromOADate((double)o);
            }

            // Converts the offset to the machine's local time, which drops the offset itself.
            if (o is DateTimeOffset)
            {
                return ((DateTimeOffset)o).LocalDateTime;
            }

            DateTime date;
            if (DateTime.TryParse(o.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }

            return null;
        }

        /// <summary>
        /// Interprets only bool, double and string. Any other non-null type, such as an int 1,
        /// returns false rather than null.
        /// </summary>
        public static bool? GetBoolean(object o)
        {
            if (o == null || o == DBNull.Value)
            {
                return null;
            }
            
            if (o.GetType() == typeof(bool))
            {
                return (bool)o;
            }
            // Any non-zero double counts as true, including NaN.
            if (o.GetType() == typeof(double))
            {
                return (double)o != 0.0;
            }
            // bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace,
            // but not "1" or "yes", which give null.
            if (o.GetType() == typeof(string))
            {
                bool b;
                if (bool.TryParse((string)o, out b))
                {
                    return b;
                }
                return null;                
            }
            return false;
        }

         /// <summary>
         /// Returns null for null and for DBNull, and otherwise the object's own ToString text.
         /// </summary>
         public static string GetString(object o)
         {
             if ( o == null || o == DBNull.Value )
             {
                 return null;
             }
             return o.ToString();
         }

        #region "Tricky Datatype Stuff"
        /// <summary>
        /// Casts a raw OLE DB type code straight into the private enum. A code that none of the
        /// three classifiers lists, including values combined with flag bits, ends as Other.
        /// </summary>
        public static DataTypes GetDataType(int datatype)
        {
            DBTYPEENUM dt = (DBTYPEENUM)datatype;

            if (IsNumeric(dt)) 
            {
                return DataTypes.Numeric;
            }
            if (IsDateTime(dt)) 
            {
                return DataTypes.DateTime;
            }
            if (IsBoolean(dt)) 
            {
                return DataTypes.Boolean;
            }
            return DataTypes.Other;
        }

        /// <summary>
        /// Matches exact CLR types only, so nullable forms such as int?, and unlisted types such as
        /// sbyte, give Other.
        /// </summary>
        public static DataTypes GetDataType(Type type)
        {
            if ( type == typeof(short) )
            {   
                return DataTypes.Numeric;
            }
            else
            if ( type == typeof(int) )
            {   
                return DataTypes.Numeric;
            }
            else
            if ( type == typeof(long) )
            {   
                return DataTypes.Numeric;
            }
            else
            if ( type == typeof(float) )
            {   
                return DataTypes.Numeric;
            }
            else
            if ( type == typeof(double) )
            {   
                return DataTypes.Numeric;
            }
            if ( type == typeof(decimal) )
            {   
                return DataTypes.Numeric;
            }
            if ( type == typeof(ushort) )
            {   
                return DataTypes.Numeric;
            }
            if ( type == typeof(uint) )
            {   
                return DataTypes.Numeric;
            }
            if ( type == typeof(ulong) )
            {   
                return DataTypes.Numeric;
            }
            if ( type == typeof(byte) )
            {   
                return DataTypes.Numeric;
            }
            if ( type == typeof(bool) )
            {   
                return DataTypes.Boolean;
            }
            if ( type == typeof(DateTime) )
            {   
                return DataTypes.DateTime;
            }

            return DataTypes.Other;
        }

        /// <summary>
        /// GetDataType(int) casts incoming codes straight to this type, and the string overloads
        /// parse member names case-insensitively. Renumbering or renaming a member therefore
        /// changes both kinds of lookup.
        /// </summary>
        private enum DBTYPEENUM : int
        {
          DBTYPE_EMPTY           = 0,
          DBTYPE_NULL            = 1,
          DBTYPE_I2              = 2,
          DBTYPE_I4              = 3,
          DBTYPE_R4              = 4,
          DBTYPE_R8              = 5,
          DBTYPE_CY              = 6,
          DBTYPE_DATE            = 7,
          DBTYPE_BSTR            = 8,
          DBTYPE_IDISPATCH       = 9,
          DBTYPE_ERROR           = 10,
          DBTYPE_BOOL            = 11,
          DBTYPE_VARIANT         = 12,
          DBTYPE_IUNKNOWN        = 13,
          DBTYPE_DECIMAL         = 14,   /* x014 */
          DBTYPE_UI1             = 17,
          DBTYPE_ARRAY           = 0x2000,
          DBTYPE_BYREF           = 0x4000,
          DBTYPE_I1              = 16,
          DBTYPE_UI2             = 18,
          DBTYPE_UI4             = 19,
          DBTYPE_I8              = 20,
          DBTYPE_UI8             = 21,
          
          DBTYPE_GUID            = 72,   /* x048 */
          DBTYPE_VECTOR          = 0x1000,
          DBTYPE_FILETIME        = 64,
          DBTYPE_RESERVED        = 0x8000,
          DBTYPE_BYTES           = 128,  /* x080 */
          DBTYPE_STR             = 129,  /* x081 */
          DBTYPE_WSTR            = 130,  /* x082 */
          DBTYPE_NUMERIC         = 131,  /* x083 */
          DBTYPE_UDT             = 132,  /* x084 */
          DBTYPE_DBDATE          = 133,  /* x085 */
          DBTYPE_DBTIME          = 134,  /* x086 */
          DBTYPE_DBTIMESTAMP     = 135,  /* x087 */
          DBTYPE_HCHAPTER        = 136,  /* x088 */
          DBTYPE_PROPVARIANT     = 138,  /* x08a */
          DBTYPE_VARNUMERIC      = 139   /* x08b */
        }
        #endregion

        #region "Inttypes"
        /// <summary>
        /// First tries the text as a DBTYPEENUM name, ignoring case, and then as a vendor type
        /// name. Enum.TryParse also accepts numeric strings, so "3" parses to DBTYPE_I4 and gives
        /// Numeric. A parsed name that is not numeric, date or boolean, such as "DBTYPE_WSTR",
        /// still goes on to the name switch and ends as Other. Datatype must not be null, because
        /// ToLowerInvariant is called on it.
        /// </summary>
        public static DataTypes GetDataType(string Datatype)
        {
            DBTYPEENUM dt;
            if (System.Enum.TryParse<DBTYPEENUM>(Datatype, true, out dt)) 
            {
                if (IsNumeric(dt)) 
                {
                    return DataTypes.Numeric;
                }
                if (IsDateTime(dt)) 
                {
                    return DataTypes.DateTime;
                }
                if (IsBoolean(dt)) 
                {
                    return DataTypes.Boolean;
                }
            }

            // Names are compared after invariant lower-casing, so "BIGINT" matches "bigint".
            // Multi-word names must match exactly, including the single space in "double
            // precision".
            switch (Datatype.ToLowerInvariant())
            {
                case "number":			//AnalysisServices
                case "bigint":			//sql server
                case "float4":			//sql server
                case "float8":			//sql server
                case "double":			//sql server
                case "numeric":			//sq lserver
                case "integer":			//sql server
                case "tinyint":			//sql server
                case "decimal":			//sql server
                case "counter":			//access
                case "smallint":		//sql server
                case "currency":		//access
                case "float":			//access/sql server
                case "money":			//sql server
                case "int16":			//access
                case "int32":			//access
                case "int64":			//access
                case "int":				//generic
                case "mediumint":		//mysql
                case "smallint unsigned":	//mysql
                case "float unsigned":		//mysql
                case "integer unsigned":	//mysql        
                case "tinyint unsigned":	//mysql        
                case "double precision":    //mysql
                case "mediumint unsigned":  //mysql
                case "bigint unsigned":     //mysql
                case "year":                //mysql
                case "int2":	            //postgreq
                case "int4":	            //postgreq
                case "int8":	            //postgreq
                case "real":	            //postgreq
                case "smallmoney":
                case "smalldecimal":
                    return DataTypes.Numeric;
                case "datetime":		//sql server
                case "datetime2":		//sql server
                case "timestamp":		//generic
                case "date":			//generic
                    return DataTypes.DateTime;
                case "boolean":			//generic
                case "logical":			//access
                case "bit":				//access - sql server
                case "bool":			//generic
                    return DataTypes.Boolean;
            }

            return DataTypes.Other;
        }

        /// <summary>
        /// Recognizes only DBTYPEENUM names or numeric codes, so a vendor name such as "bigint"
        /// returns false here even though GetDataType(string) calls it Numeric.
        /// </summary>
        public static Boolean IsNumeric(string Datatype)
        {
            DBTYPEENUM dt;
            if (System.Enum.TryParse<DBTYPEENUM>(Datatype, true, out dt))
                return IsNumeric(dt);
            return false;
        }

        private static Boolean IsNumeric(DBTYPEENUM dt)
        {
            switch (dt)
            { 
                case DBTYPEENUM.DBTYPE_I2:
                case DBTYPEENUM.DBTYPE_I4:
                case DBTYPEENUM.DBTYPE_R4:
                case DBTYPEENUM.DBTYPE_R8:
                case DBTYPEENUM.DBTYPE_CY:
                case DBTYPEENUM.DBTYPE_DECIMAL:
                case DBTYPEENUM.DBTYPE_I1:
                case DBTYPEENUM.DBTYPE_UI1:
                case DBTYPEENUM.DBTYPE_UI2:
                case DBTYPEENUM.DBTYPE_UI4:
                case DBTYPEENUM.DBTYPE_I8:
                case DBTYPEENUM.DBTYPE_UI8:
                case DBTYPEENUM.DBTYPE_NUMERIC:
                case DBTYPEENUM.DBTYPE_VARNUMERIC:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Like IsNumeric(string), this accepts only DBTYPEENUM names or codes, so "datetime"
        /// returns false.
        /// </summary>
        public static Boolean IsDateTime(string Datatype)
        {           
            DBTYPEENUM dt;
            if (System.Enum.TryParse<DBTYPEENUM>(Datatype, true, out dt))
                return IsDateTime(dt);
            return false;
        }

        /// <summary>
        /// DBTYPE_DBTIME, a time of day, is grouped with the date types and so reports DateTime.
        /// </summary>
        private static Boolean IsDateTime(DBTYPEENUM dt)
        {
            switch (dt)
            { 
                case DBTYPEENUM.DBTYPE_DATE:
                case DBTYPEENUM.DBTYPE_FILETIME:
                case DBTYPEENUM.DBTYPE_DBDATE:
                case DBTYPEENUM.DBTYPE_DBTIME:
                case DBTYPEENUM.DBTYPE_DBTIMESTAMP:
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Only "DBTYPE_BOOL" in any case, or its code "11", returns true; vendor names such as
        /// "bit" or "boolean" return false.
        /// </summary>
        public static Boolean IsBoolean(string Datatype)
        {
            DBTYPEENUM dt;
            if (System.Enum.TryParse<DBTYPEENUM>(Datatype, true, out dt))
                return IsBoolean(dt);
            return false;
        }

        private static Boolean IsBoolean(DBTYPEENUM dt)
        {
            if ( dt == DBTYPEENUM.DBTYPE_BOOL )
                return true;
            return false;
        }
        #endregion

        #region "DataTypesLookups"
        
        /// <summary>
        /// Numeric, DateTime and Boolean map to their ConstTypes entries. Other, and any further
        /// DataTypes value, maps to ConstTypes.String.
        /// </summary>
        public static Type ConvertDataTypeToType(DataTypes dt)
        {
            switch (dt)
            { 
                case DataTypes.Numeric:
                    return ConstTypes.Double;
                case DataTypes.DateTime:
                    return ConstTypes.DateTime;
                case DataTypes.Boolean:
                    return ConstTypes.Bool;
            }
            return ConstTypes.String;
        }

        /// <summary>
        /// Reverses ConvertDataTypeToType by comparing against the same three ConstTypes entries.
        /// Any other Type gives Other, and GetDataType(Type) covers a wider set of numeric types.
        /// </summary>
        public static DataTypes ConvertTypeToDataType(Type t)
        {
            if (t == ConstTypes.Double)
            {
                return DataTypes.Numeric;
            }
            else
            if (t == ConstTypes.DateTime)
            {
                return DataTypes.DateTime;
            }
            else
            if (t == ConstTypes.Bool)
            {
                return DataTypes.Boolean;
            }

            return DataTypes.Other;
        }
        #endregion

        #region "ValueConversions"
        
        #region "DataType"
        public static DataTypes GetDataType(string value, string dateTimeFormat)
        {
            return GetDataType(value, dateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries number, then date/time, then boolean on the same text, so the order settles
        /// ambiguous values. "1" is always Numeric and never Boolean. "true" is Boolean because it
        /// parses as neither a number nor a date.
        /// </summary>
        public static DataTypes GetDataType(string value, string dateTimeFormat, CultureInfo culture)
        {
            if (IsDataNumber(value, culture))
            {
                return DataTypes.Numeric;
            }

            if (IsDataDateTime(value, culture))
            {
                return DataTypes.DateTime;
            }

            if (IsDataBoolean(value))
            {
                return DataTypes.Boolean;
            }

            return DataTypes.Other;
        }
        #endregion

        #region "Numbers"
        public static double? GetNumber(string value)
        {
            return GetNumber(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NumberStyles.Any admits signs, thousands separators, currency symbols, parentheses and
        /// exponents. With the invariant culture, "1,234" gives 1234.0 and "(5)" gives -5.0. Null
        /// or empty text gives null.
        /// </summary>
        public static double? GetNumber(string value, CultureInfo culture)
        {
            double number;

            if (double.TryParse(value, NumberStyles.Any, culture, out number))
                return number;

            return null;
        }

        public static Boolean IsDataNumber(string value, CultureInfo culture)
        {
            double? num = GetNumber(value, culture);
            
            return num.HasValue;
        }
        #endregion

        #region "DateTime"
        public static DateTime? GetDateTime(string value, string dateTimeFormat)
        {
            return GetDateTime(value, dateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text must match dateTimeFormat exactly: with "HH:mm", "14:30" parses but "14:30:00"
        /// gives null.
        /// </summary>
        public static DateTime? GetDateTime(string value, string dateTimeFormat, CultureInfo culture)
        {
            DateTime resDT;
            if (DateTime.TryParseExact(value, dateTimeFormat, culture, DateTimeStyles.None, out resDT))
                return resDT;

            return null;
        }

        public static DateTime? GetDateTime(string value)
        {
            return GetDateTime(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses free-form by the culture's conventions with no fixed pattern, so any text that
        /// the culture accepts counts as a date.
        /// </summary>
        public static DateTime? GetDateTime(string value, CultureInfo culture)
        {
            DateTime resDT;
            if (DateTime.TryParse(value, culture, DateTimeStyles.None, out resDT))
            {
                return resDT;
            }

            return null;
        }

        public static Boolean IsDataDateTime(string value, CultureInfo culture) 
        {
            DateTime? dt = GetDateTime(value, culture);
            return dt.HasValue;
        }
        #endregion

        #region "Boolean"
        /// <summary>
        /// "1", "y" and "true" in any case give true. Any other non-empty text, such as "no", "0"
        /// or "yes", gives false, and text that the IsNullOrEmpty extension reports as empty gives
        /// null.
        /// </summary>
        public static Boolean? GetBoolean(string value)
        {
            if (value.IsNullOrEmpty()) return null;
            string lower = value.ToLower();
            if (lower == "1" || lower == "y" || lower == "true")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Narrower than GetBoolean: only "true" or "false" in any case count, so "1" and "y" are
        /// not detected as boolean even though GetBoolean reads them as true.
        /// </summary>
        public static Boolean IsDataBoolean(string value)
        {
            if (value.IsNullOrEmpty()) return false;
            string lower = value.ToLower();
            if (lower == "true" || lower == "false")
            {
                return true;
            }
            return false;
        }
        #endregion

        #endregion
    }
}
