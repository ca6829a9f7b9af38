using System;
using System.Collections.Generic;

namespace TalmeVio.Data
{
    /// <summary>
    /// A container of key names and codes only. All members are static or nested types, so an
    /// instance carries no state.
    /// </summary>
    public class Properties
    {
        public Properties() { }
        /// <summary>
        /// Integer codes for member types. Unknown is 0, so a default int field reads as Unknown.
        /// </summary>
        public static class MemberType
        {
            /// <summary>
            /// An unknown member type
            /// </summary>
        public const int Unknown = 0;
            /// <summary>
            /// A member wont't have any descendent with the All type
            /// </summary>
            public const int Regular = 1;
            /// <summary>
            /// A member will have all children that have the same All type as parent. Only one should be active
            /// </summary>
            public const int All = 2;
            /// <summary>
            /// A member that without any children
            /// </summary>
            public const int Measure = 3;
            /// <summary>
            /// Member created by a Calculated Member formula.
            /// </summary>
            public const int Formula = 4;

            /// <summary>
            /// Matches the exact names with the given comparison, which is ordinal and
            /// case-sensitive by default. "regular" therefore returns Unknown unless a
            /// case-insensitive comparison is passed. A null string matches nothing and returns
            /// Unknown instead of throwing.
            /// </summary>
            public static int FromString(string str, StringComparison comp = StringComparison.Ordinal)
            {
                if (string.Equals(str, "Regular", comp))
                    return Properties.MemberType.Regular;
                if (string.Equals(str, "All", comp))
                    return Properties.MemberType.All;
                if (string.Equals(str, "Measure", comp))
                    return Properties.MemberType.Measure;
                if (string.Equals(str, "Formula", comp))
                    return Properties.MemberType.Formula;

                // Unknown (0) is the result for every unrecognised, empty or null name.
                return Unknown;

            }
        }

        /// <summary>
        /// Keys for column metadata rows held as string dictionaries, and helpers that sort a
        /// column's data type name into broad groups.
        /// </summary>
        public static class Column
        {
            // Every column returned by a script will have these
            public const string Name = "XL3_COLUMN_NAME";
            public const string Caption = "XL3_COLUMN_CAPTION";
            public const string DataType = "XL3_COLUMN_DATATYPE";
            public const string TableName = "XL3_TABLE_NAME";
            public const string ColumnQueryNameUndecorated = "XL3_COLUMN_QUERY_NAME_UD";
            public const string ColumnQueryName = "XL3_COLUMN_QUERY_NAME";
            public const string TableAndColumnQueryName = "XL3_TABLE_AND_COLUMN_QUERY_NAME";
            public const string FormatString = "XL3_FORMAT_STRING";
            public const string OrderByColumn = "XL3_ORDER_BY_COLUMN";
            public const string Index = "XL3_COLUMN_INDEX";
            public const string Hidden = "XL3_COLUMN_HIDDEN";
            public const string Usage = "XL3_COLUMN_USAGE";
            public const string Summary = "XL3_COLUMN_SUMMARY";
            /// <summary>
            /// A long description of the column.
            /// </summary>
            public const string LongDescription = "XL3_COLUMN_LONGDESC";
            public const string DisplayFolder = "XL3_COLUMN_DISPLAYFOLDER";
            public const string DataCategory = "XL3_COLUMN_DATACATEGORY";
            public const string DefaultAggregateFunction = "XL3_COLUMN_DEF_AGG_FUNC";
            public const string FormatStringMeasure = "XL3_FORMAT_STRING_MEASURE";

            /// <summary>
            /// The indexer throws KeyNotFoundException when the row has no XL3_COLUMN_DATATYPE
            /// entry. It does not return Other, so rows must always carry that key.
            /// </summary>
            public static DataTypes GetDataType(Dictionary<string, string> Colmun)
            {
                return GetDataType(Colmun[DataType]);
            }
            /// <summary>
            /// The numeric, date-time and boolean groups share no names, so the order of the checks
            /// does not change the result. Any name outside the three groups, and null, gives
            /// Other.
            /// </summary>
            public static DataTypes GetDataType(string Datatype)
            { 
                if (IsNumeric(Datatype))
                    return DataTypes.Numeric;
                else if (IsDateTime(Datatype))
                    return DataTypes.DateTime;
                else if (IsBoolean(Datatype))
                    return DataTypes.Boolean;
                else
                    return DataTypes.Other;
            }
            /// <summary>
            /// Throws KeyNotFoundException if the row lacks the data type key.
            /// </summary>
            public static bool IsNumeric(Dictionary<string, string> Colmun)
            { 
                return IsNumeric(Colmun[DataType]);
            }
            /// <summary>
            /// Checks whether the given column data type is a numeric one (int,double etc). 
            /// </summary>
            /// <param name="Datatype">The column data type name</param>
            /// <returns></returns>
            public static bool IsNumeric(string Datatype)
            {
                // Matching is exact and case-sensitive. "int32", "Single", "UInt32" and
                // "Edm.Single" all return false. Each plain name sits alongside an "Edm."-prefixed
                // form so both spellings are recognised. A new numeric type needs both spellings
                // added if both can occur.
                switch (Datatype)
                {
                    case "Byte":
                    case "Edm.Byte":
                    case "Decimal":
                    case "Edm.Decimal":
                    case "Double":
                    case "Edm.Double":
                    case "Float":
                    case "Int16":
                    case "Int32":
                    case "Int64":
                    case "SByte":
                    case "Edm.Float":
                    case "Edm.Int16":
                    case "Edm.Int32":
                    case "Edm.Int64":
                    case "Edm.SByte":
                        return true;
                }

                // Everything else.
                return false;
            }
            /// <summary>
            /// Throws KeyNotFoundException if the row lacks the data type key.
            /// </summary>
            public static bool IsDateTime(Dictionary<string, string> Colmun)
            {
                return IsDateTime(Colmun[DataType]);
            }
            public static bool IsDateTime(string Datatype)
            { 
                // Only the exact names "DateTime" and "Edm.DateTime" count. Other date-like names
                // such as "Date" or "DateTimeOffset" return false and fall into Other.
                if (Datatype == "DateTime" || Datatype == "Edm.DateTime" )
                    return true;
                else
                    return false;
            }
            /// <summary>
            /// Throws KeyNotFoundException if the row lacks the data type key.
            /// </summary>
            public static bool IsBoolean(Dictionary<string, string> Colmun)
            {
                return IsBoolean(Colmun[DataType]);
            }
            public static bool IsBoolean(string Datatype)
            {
                // Only the exact names "Boolean" and "Edm.Boolean" count. A lower-case "boolean"
                // returns false.
                if (Datatype == "Boolean" || Datatype == "Edm.Boolean")
                    return true;
                else
                    return false;
            }
        }

        public static class Relationship
        {
            public const string FromTable = "XL3_PK_TABLE";
            public const string ToTable = "XL3_FK_TABLE";
            public const string IsActive = "XL3_IS_ACTIVE";
            public const string IsOneToOne = "XL3_IS_1-1";
            public const string RelationshipKeyColumn = "XL3_RELATIONSHIP_KEY";

            /// <summary>
            /// A flags enum. All (3) is OneToMany | ManyToOne, so test a value with HasFlag or a
            /// bitwise AND rather than ==. For example, All.HasFlag(OneToMany) is true.
            /// </summary>
            [Flags]
            public enum RelationshipCardinality
            {
                /// <summary>
                /// One bit per direction.
                /// </summary>
                OneToMany = 1,
                ManyToOne = 2,
                /// <summary>
                /// Must stay equal to OneToMany | ManyToOne (1 | 2 = 3). Adding a new direction
                /// means updating All as well.
                /// </summary>
                All = 3
            }

            /// <summary>
            /// Set once by the static constructor and read-only outside this class. Every caller
            /// sees the same Guid.
            /// </summary>
            public static Guid SchemaGuid { get; private set; }

            /// <summary>
            /// Runs once, before the first access to any static member of this class.
            /// </summary>
            static Relationship()
            {
                SchemaGuid = new Guid("8D71A65B-22F5-4CE7-BDEF-9135E086C54A");
            }
        }

        public static class ExecutableScript
        {
            /// <summary>
            /// A static field, not a constant. Its value is read at run time, and any assignment
            /// changes it for every user in the process.
            /// </summary>
            public static int NameFieldPosition = 3;
            public const string Catalog = "CATALOG_NAME";
            /// <summary>
            /// The cube this script relates to. Leave empty if catalog level.
            /// </summary>
            public const string Cube = "CUBE_NAME";
            /// <summary>
            /// The name of the script to run. Used in the Call function.
            /// </summary>
            public const string Name = "SCRIPT_NAME";
            public const string DisplayFolder = "DISPLAY_FOLDER";
            public const string Caption = "SCRIPT_CAPTION";
            public const string UniqueName = "XL3_UNIQUE_NAME";

            /// <summary>
            /// Fixed schema identifier, assigned once by the static constructor below.
            /// </summary>
            public static Guid SchemaGuid { get; private set; }

            static ExecutableScript()
            {
                SchemaGuid = new Guid("9FDF712E-41AC-46FF-8ED2-D857722E170A");
            }
        }

        public static class Sandbox
        {
            /// <summary>
            /// A static field, not a constant. Any assignment changes it process-wide.
            /// </summary>
            public static int NameFieldPosition = 3;
            public const string Name = "SANDBOX_NAME";
            /// <summary>
            /// The caption of the Sandbox.
            /// </summary>
            public const string Caption = "SANDBOX_CAPTION";

            /// <summary>
            /// Assigned once by the static constructor below and read-only outside the class.
            /// </summary>
            public static Guid SchemaGuid { get; private set; }

            static Sandbox()
            {
                SchemaGuid = new Guid("4FA39D7D-E265-4EB9-B443-D037C654B27A");
            }
        }

        public static class Level
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int UniqueNameFieldPosition = 6;
            public const string Name = "LEVEL_NAME";
            public const string UniqueName = "LEVEL_UNIQUE_NAME";

            public const string Caption = "LEVEL_CAPTION";
            public const string DimensionUniqueName = "DIMENSION_UNIQUE_NAME";
            public const string HierarchyUniqueName = "HIERARCHY_UNIQUE_NAME";
            /// <summary>
            /// 0 is the first level in the hierarchy
            /// </summary>
            public const string Number = "LEVEL_NUMBER";
            public const string ChildrenCardinality = "LEVEL_CARDINALITY";
            public const string Attribute = "LEVEL_ATTRIBUTE_HIERARCHY_NAME";
            public const string Origin = "LEVEL_ORIGIN";
            public const string Type = "LEVEL_TYPE";
            public const string NameSqlName = "LEVEL_NAME_SQL_COLUMN_NAME";
            public const string KeySqlName = "LEVEL_KEY_SQL_COLUMN_NAME";
            public const string UniqueNameSqlName = "LEVEL_UNIQUE_NAME_SQL_COLUMN_NAME";

            public static class Types
            {
                public const int Regular = 0;
                public const int All = 1;
                public const int Calculated = 2;
                /// <summary>
                /// The Time* codes below are this value (4) plus a distinct higher bit. For
                /// example, TimeYears 20 = 16 + 4, TimeMonths 132 = 128 + 4, and TimeSeconds 2052 =
                /// 2048 + 4. A bitwise test against 4 does not pick out just the time levels,
                /// though. DateEnd (4292) also has that bit set, while Date (4289) does not. Use
                /// the Is* helpers or compare exact values.
                /// </summary>
                public const int Time = 4;
                public const int Reserved1 = 8;
                /// <summary>
                /// Changing any of these codes changes what GetType returns and what the Is*
                /// helpers match. Both refer to the constants by name.
                /// </summary>
                public const int TimeYears = 20;
                public const int TimeHalfYears = 36;
                public const int TimeQuarters = 68;
                public const int TimeMonths = 132;
                public const int TimeWeeks = 260;
                public const int TimeDays = 516;
                public const int TimeHours = 772;
                public const int TimeMinutes = 1028;
                public const int TimeSeconds = 2052;
                public const int TimeUndefined = 4100;
                public const int OrgUnit = 4113;
                public const int BomResource = 4114;
                public const int Quantitative = 4115;
                public const int Account = 4116;
                public const int Scenario = 4117;
                public const int Utility = 4118;
                public const int Customer = 4129;
                public const int CustomerGroup = 4130;
                public const int CustomerHousehold = 4131;
                public const int Product = 4145;
                public const int ProductGroup = 4146;
                public const int Person = 4161;
                public const int Company = 4162;
                public const int CurrencySource = 4177;
                public const int CurrencyDestination = 4178;
                public const int Channel = 4193;
                public const int Representative = 4194;
                public const int Promotion = 4209;
                public const int AccountNumber = 4226;
                public const int AccountType = 4227;
                public const int CurrencyIsoCode = 4273;
                public const int Date = 4289;
                public const int DateEnd = 4292;
                public const int DateStart = 4294;
                public const int DayOfMonth = 4296;
                public const int DayOfWeek = 4301;
                public const int DayOfYear = 4302;
                public const int FiscalHalfYearOfYear = 4328;
                public const int FiscalHalfYears = 4329;
                public const int FiscalQuarterOfYear = 4336;
                public const int FiscalQuarters = 4337;
                public const int FiscalWeekOfYear = 4344;
                public const int FiscalWeeks = 4345;
                public const int FiscalYears = 4346;
                public const int HalfYearOfYear = 4385;
                public const int OrgTitle = 4497;
                public const int PersonContact = 4515;
                public const int ProductCategory = 4546;
                public const int QtyRangeHigh = 4561;
                public const int QtyRangeLow = 4562;
                public const int QuarterOfYear = 4578;
                public const int ScdEndDate = 4657;
                public const int ScdStartDate = 4659;
                public const int ScdStatus = 4660;
                public const int WeekOfYear = 4759;
                public const int GeoContinent = 8193;
                public const int GeoRegion = 8194;
                public const int GeoCountry = 8195;
                public const int GeoStateOrProvince = 8196;
                public const int GeoCounty = 8197;
                public const int GeoCity = 8198;
                public const int GeoPostalCode = 8199;
                public const int GeoPoint = 8200;

                /// <summary>
                /// Is the level Type representing a year. 
                /// </summary>
                public static bool IsYears(int levelType)
                {
                    // Calendar and fiscal years both count as years. A new year-like code must be
                    // added here too, or it will not be recognised.
                    return (levelType == TimeYears || levelType == FiscalYears);
                }

                /// <summary>
                /// Is the level Type representing a quarter. 
                /// </summary>
                public static bool IsQuarters(int levelType)
                {
                    // Calendar and fiscal quarters both count. QuarterOfYear (4578) and
                    // FiscalQuarterOfYear (4336) are deliberately not included, so a "quarter of
                    // year" level is not a quarters level.
                    return (levelType == TimeQuarters || levelType == FiscalQuarters);
                }

                /// <summary>
                /// Is the level Type representing a month. 
                /// </summary>
                public static bool IsMonths(int levelType)
                {
                    // Only the calendar months code matches. No fiscal months code is defined in
                    // this class, unlike years and quarters.
                    return levelType == TimeMonths;
                }

                /// <summary>
                /// Maps a string to its level type integer
                /// </summary>
                /// <param name="type"></param>
                /// <returns></returns>
                public static int GetType(string type)
                {
                    // ToLower uses the current culture, and type must not be null or a
                    // NullReferenceException is thrown. The lowering makes "TimeYears",
                    // "TIMEYEARS" and "timeyears" all map to 20. Case labels must stay all lower
                    // case or they can never match.
                    switch (type.ToLower())
                    {
                        case "regular":
                            return Regular;
                        case "all":
                            return All;
                        case "calculated":
                            return Calculated;
                        case "time":
                            return Time;
                        case "reserved1":
                            return Reserved1;
                        case "timeyears":
                            return TimeYears;
                        case "timehalfyears":
                            return TimeHalfYears;
                        case "timequarters":
                            return TimeQuarters;
                        case "timemonths":
                            return TimeMonths;
                        case "timeweeks":
                            return TimeWeeks;
                        case "timedays":
                            return TimeDays;
                        case "timehours":
                            return TimeHours;
                        case "timeminutes":
                            return TimeMinutes;
                        case "timeseconds":
                            return TimeSeconds;
                        case "timeundefined":
                            return TimeUndefined;
                        case "orgunit":
                            return OrgUnit;
                        case "bomresource":
                            return BomResource;
                        case "quantitative":
                            return Quantitative;
                        case "account":
                            return Account;
                        case "scenario":
                            return Scenario;
                        case "utility":
                            return Utility;
                        case "customer":
                            return Customer;
                        case "customergroup":
                            return CustomerGroup;
                        case "customerhousehold":
                            return CustomerHousehold;
                        case "product":
                            return Product;
                        case "productgroup":
                            return ProductGroup;
                        case "person":
                            return Person;
                        case "company":
                            return Company;
                        case "currencysource":
                            return CurrencySource;
                        case "currencydestination":
                            return CurrencyDestination;
                        case "channel":
                            return Channel;
                        case "representative":
                            return Representative;
                        case "promotion":
                            return Promotion;
                        case "accountnumber":
                            return AccountNumber;
                        case "accounttype":
                            return AccountType;
                        case "currencyisocode":
                            return CurrencyIsoCode;
                        case "date":
                            return Date;
                        case "dateend":
                            return DateEnd;
                        case "datestart":
                            return DateStart;
                        case "dayofmonth":
                            return DayOfMonth;
                        case "dayofweek":
                            return DayOfWeek;
                        case "dayofyear":
                            return DayOfYear;
                        case "fiscalhalfyearofyear":
                            return FiscalHalfYearOfYear;
                        case "fiscalhalfyears":
                            return FiscalHalfYears;
                        case "fiscalquarterofyear":
                            return FiscalQuarterOfYear;
                        case "fiscalquarters":
                            return FiscalQuarters;
                        case "fiscalweekofyear":
                            return FiscalWeekOfYear;
                        case "fiscalweeks":
                            return FiscalWeeks;
                        case "fiscalyears":
                            return FiscalYears;
                        case "halfyearofyear":
                            return HalfYearOfYear;
                        case "orgtitle":
                            return OrgTitle;
                        case "personcontact":
                            return PersonContact;
                        case "productcategory":
                            return ProductCategory;
                        case "qtyrangehigh":
                            return QtyRangeHigh;
                        case "qtyrangelow":
                            return QtyRangeLow;
                        case "quarterofyear":
                            return QuarterOfYear;
                        case "scdenddate":
                            return ScdEndDate;
                        case "scdstartdate":
                            return ScdStartDate;
                        case "scdstatus":
                            return ScdStatus;
                        case "weekofyear":
                            return WeekOfYear;
                        case "geocontinent":
                            return GeoContinent;
                        case "georegion":
                            return GeoRegion;
                        case "geocountry":
                            return GeoCountry;
                        case "geostateorprovince":
                            return GeoStateOrProvince;
                        case "geocounty":
                            return GeoCounty;
                        case "geocity":
                            return GeoCity;
                        case "geopostalcode":
                            return GeoPostalCode;
                        case "geopoint":
                            return GeoPoint;
                        // -1 is the "not recognised" result. It is outside every defined code, so
                        // it cannot be confused with Regular (0).
                        default:
                            // Could have been LEVEL_TYPE_USER_1 -> LEVEL_TYPE_USER_16         
                            return -1;
                    }
                }
            }

            public static class Origins
            {
                /// <summary>
                /// The level is a user defined hierarchy.
                /// </summary>
                public const int UserDefined = 1;
                /// <summary>
                /// The level is an attribute hierarchy.
                /// </summary>
                public const int Attribute = 2;
                /// <summary>
                /// The level is an attribute hierarchy based on a key.
                /// </summary>
                public const int KeyAttribute = 4;
                /// <summary>
                /// Public internal origins for the API returns.
                /// </summary>
                public const int Internal = 8;
            }
        }

        public static class Dimension
        {
            /// <summary>
            /// Zero-based field position used when reading dimension rows by index.
            /// </summary>
            public const int UniqueNameFieldPosition = 4;

            /// <summary>
            /// USD for dimension
            /// </summary>
            public const string UniqueName = "DIMENSION_UNIQUE_NAME";
            public const string Name = "DIMENSION_NAME";
            public const string Caption = "DIMENSION_CAPTION";
            public const string Description = "DESCRIPTION";
            public const string DefaultHierarchy = "DEFAULT_HIERARCHY";
            public const string DimensionType = "DIMENSION_TYPE";
            public const string Ordinal = "DIMENSION_ORDINAL";

            public const string HierarchyCount = "XL3_HIERARCHY_COUNT";
            /// <summary>
            /// Possibly derived from DEFAULT_HIERARCHY but cube specific as can include a parenthesised role restriction.
            /// </summary>
            public const string DefaultHierarchyInCube = "XL3_DEFAULT_HIERARCHY";

            /// <summary>
            /// The public class with all known dimension types.
            /// </summary>
            public static class Types
            {
                public const int Unknown = 0;
                public const int Time = 1;
                public const int Measure = 2;
                public const int Other = 3;
                public const int Quantitative = 5;
                public const int Accounts = 6;
                /// <summary>
                /// No dimension type uses code 4. The list jumps from Other (3) to Quantitative
                /// (5).
                /// </summary>
                public const int Customers = 7;
                public const int Products = 8;
                public const int Scenario = 9;
                public const int Utility = 10;
                public const int Currency = 11;
                public const int Rates = 12;
                public const int Channel = 13;
                public const int Promotion = 14;
                public const int Organization = 15;
                public const int BillOfMaterials = 16;
                public const int Geography = 17;

                /// <summary>
                /// Maps string to dimension type integer.
                /// </summary>
                /// <param name="type"></param>
                /// <returns></returns>
                public static int GetType(string type)
                {
                    // Same rules as Level.Types.GetType. A null argument throws, the lowering uses
                    // the current culture, case labels must be lower case, and unmatched names
                    // give -1.
                    switch (type.ToLower())
                    {
                        case "unknown":
                            return Unknown;
                        case "time":
                            return Time;
                        case "measure":
                            return Measure;
                        case "other":
                            return Other;
                        case "quantitative":
                            return Quantitative;
                        case "accounts":
                            return Accounts;
                        case "customers":
                            return Customers;
                        case "products":
                            return Products;
                        case "scenario":
                            return Scenario;
                        case "utility":
                            return Utility;
                        case "currency":
                            return Currency;
                        case "rates":
                            return Rates;
                        case "channel":
                            return Channel;
                        case "promotion":
                            return Promotion;
                        case "organization":
                            return Organization;
                        case "billofmaterials":
                            return BillOfMaterials;
                        case "geography":
                            return Geography;
                        // -1 keeps unknown names apart from Unknown (0), which is a real type that
                        // the name "unknown" maps to.
                        default:
                            // Could have been DIMENSION_TYPE_USER_1 -> DIMENSION_TYPE_USER_16            
                            return -1;
                    }
                }
            }
        }

        public static class Measure
        {
            /// <summary>
            /// Zero-based position of the measure unique name.
            /// </summary>
            public const int UniqueNameFieldPosition = 4;
            /// <summary>
            /// ACTUAL_COSTS, etc.
            /// Name may not be unique. See UniqueName field for this.
            /// </summary>
            public const string Name = "MEASURE_NAME";
            /// <summary>
            /// USD for Measure. [Measures].[ACTUAL_COSTS]. Must be unique for a cube.
            /// </summary>
            public const string UniqueName = "MEASURE_UNIQUE_NAME";
            public const string Caption = "MEASURE_CAPTION";
            public const string MeasureGroup = "MEASUREGROUP_NAME";
            public const string DisplayFolder = "MEASURE_DISPLAY_FOLDER";
            /// <summary>
            /// The default format string applied to the value by the cube
            /// </summary>
            public const string DefaultFormatString = "DEFAULT_FORMAT_STRING";
            public const string Expression = "EXPRESSION";
            public const string Description = "DESCRIPTION";
            /// <summary>
            /// The measure data type as an integer (scalar)
            /// </summary>
            public const string DataType = "DATA_TYPE";
            public const string Aggregate = "MEASURE_AGGREGATOR";
            public const string NameSqlName = "MEASURE_NAME_SQL_COLUMN_NAME";
            public const string WriteEnabled = "IS_WRITE_ENABLED";
            public const string SignificantDigits = "SIGNIFICANT_DIGITS";
            public const string AggregateTable = "XL3_MEAS_AGG_TABLE";
            public const string AggregateColumn = "XL3_MEAS_AGG_COLUMN";

            /// <summary>
            /// Integer aggregation codes. Unknown is 0, so a default int reads as Unknown, and
            /// Calculated sits apart at 127.
            /// </summary>
            public static class Aggregates
            {
                /// <summary>
                /// Aggregate functions for Measures.
                /// </summary>
                public const int Sum = 1;
                /// <summary>
                /// Count maps to CountA and back again. Distinct maps to DistinctCount and back
                /// again.
                /// </summary>
                public const int Count = 2;
                public const int Min = 3;
                public const int Max = 4;
                public const int Avg = 5;
                public const int Var = 6;
                public const int StDev = 7;
                public const int Distinct = 8;
                public const int None = 9;
                public const int AvgOfChildren = 10;
                public const int FirstChild = 11;
                public const int LastChild = 12;
                public const int FirstNonEmpty = 13;
                public const int LastNonEmpty = 14;
                public const int ByAccount = 15;
                /// <summary>
                /// Calculated has no case in ToTabular, so it converts to Sum.
                /// </summary>
                public const int Calculated = 127;
                public const int Unknown = 0;

                /// <summary>
                /// Converts an MD measure's aggregation function to Tabular's aggregation function for a TableColumn field.
                /// </summary>
                /// <param name="mdType"></param>
                /// <returns></returns>
                public static TabularDefinition.TabularAggregateTypes ToTabular(string mdType)
                {
                    // int.Parse with the invariant culture throws on null, on empty or non-numeric
                    // text, and on values outside the int range. It never falls back to Sum the
                    // way the int overload's default branch does. Callers that hold raw metadata
                    // text must be ready for the exception.
                    return ToTabular(int.Parse(mdType, System.Globalization.CultureInfo.InvariantCulture));
                }

                /// <summary>
                /// Maps an integer aggregation code from this class to the tabular aggregate type.
                /// Only six codes map one to one; Sum covers the rest.
                /// </summary>
                public static TabularDefinition.TabularAggregateTypes ToTabular(int mdAggType)
                {
                    // Sum and default share one branch, so any code without its own case becomes
                    // Sum. This covers Var, StDev, None, AvgOfChildren, FirstChild, LastChild,
                    // FirstNonEmpty, LastNonEmpty, ByAccount, Calculated, Unknown (0) and
                    // out-of-range numbers. The mapping therefore does not round-trip.
                    // FromTabular(ToTabular(Var)) returns Sum (1), not Var (6).
                    switch (mdAggType)
                    {
                        case Sum:
                        default:
                            return TabularDefinition.TabularAggregateTypes.Sum;
                        case Avg:
                            return TabularDefinition.TabularAggregateTypes.Average;
                        case Count:
                            return TabularDefinition.TabularAggregateTypes.CountA;
                        case Distinct:
                            return TabularDefinition.TabularAggregateTypes.DistinctCount;
                        case Min:
                            return TabularDefinition.TabularAggregateTypes.Minimum;
                        case Max:
                            return TabularDefinition.TabularAggregateTypes.Maximum;
                    }
                }
                /// <summary>
                /// String form of FromTabular. Empty input is treated as Sum before any enum
                /// parsing is tried.
                /// </summary>
                public static int FromTabular(string tabAggType)
                {
                    // A null or empty aggregate name means Sum, which matches the fallback in
                    // ToTabular. Any other text goes to the enum parse, so an unrecognised name is
                    // handled there and not here.
                    if (tabAggType.IsNullOrEmpty())
                    {
                        return Aggregates.Sum;
                    }
                    else
                    {
                        return FromTabular(Enum.ParseEnum<TalmeVio.Data.TabularDefinition.TabularAggregateTypes>(tabAggType));
                    }
                }
                public static int FromTabular(TalmeVio.Data.TabularDefinition.TabularAggregateTypes tabAggType)
                {
                    // This is the inverse of the six explicit cases in ToTabular(int). Any other
                    // tabular aggregate type returns Unknown (0), not Sum. That is the opposite
                    // default to ToTabular, so the two directions disagree on what an unmapped
                    // value becomes.
                    switch (tabAggType)
                    {
                        case TalmeVio.Data.TabularDefinition.TabularAggregateTypes.Sum:
                            return Aggregates.Sum;
                        case TalmeVio.Data.TabularDefinition.TabularAggregateTypes.Average:
                            return Aggregates.Avg;
                        case TalmeVio.Data.TabularDefinition.TabularAggregateTypes.CountA:
                            return Aggregates.Count;
                        case TalmeVio.Data.TabularDefinition.TabularAggregateTypes.DistinctCount:
                            return Aggregates.Distinct;
                        case TalmeVio.Data.TabularDefinition.TabularAggregateTypes.Minimum:
                            return Aggregates.Min;
                        case TalmeVio.Data.TabularDefinition.TabularAggregateTypes.Maximum:
                            return Aggregates.Max;
                        default:
                            return Aggregates.Unknown;
                    }
                }
            }
        }

        public static class CellProperties
        {
            public const string ActionType = "ACTION_TYPE";
            /// <summary>
            /// The color of the the background of the cell with the value specified in BGR color space.
            /// </summary>
            public const string BackColor = "BACK_COLOR";
            public const string CellEvaluationList = "CELL_EVALUATION_LIST";
            public const string CellOrdinal = "CELL_ORDINAL";
            public const string FontFlags = "FONT_FLAGS";
            public const string FontName = "FONT_NAME";
            public const string FontSize = "FONT_SIZE";
            /// <summary>
            /// The color of the the foreground of the cell with the value specified in BGR color space.
            /// </summary>
            public const string ForeColor = "FORE_COLOR";
            public const string FormatString = "FORMAT_STRING";
            public const string Indent = "INDENT";
            public const string FormattedValue = "FORMATTED_VALUE";
            public const string Language = "LANGUAGE";
            public const string NonEmptyBehaviour = "NON_EMPTY_BEHAVIOR";
            public const string SolveOrder = "SOLVE_ORDER";
            /// <summary>
            /// Indicates whether the cell's value can be updated.
            /// </summary>
            public const string Updateable = "UPDATEABLE";
            public const string Value = "VALUE";
            /// <summary>
            /// If the cell has an associated picklist.
            /// </summary>
            public const string HasPicklist = "HASPICKLIST";
            /// <summary>
            /// If the cell has an associated drillthrough.
            /// </summary>
            public const string HasDrillthrough = "HASDRILLTHROUGH";
            /// <summary>
            /// If the cell has associated data comments.
            /// </summary>
            public const string HasDataComments = "HASDATACOMMENTS";

            /// <summary>
            /// Values of the UPDATEABLE cell property. The 0x10000000 bit separates "not enabled"
            /// codes from enabled ones, and Updatable relies on exactly that bit.
            /// </summary>
            public static class UpdateableValues
            {
                /// <summary>
                /// 0 has no bits set, so it passes Updatable.
                /// </summary>
                public const int MaskEnabled = 0;
                /// <summary>
                /// This bit must be present in every not-enabled code below and absent from every
                /// enabled code. If a new code breaks that rule, Updatable will classify it
                /// wrongly.
                /// </summary>
                public const int MaskNotEnabled = 0x10000000;
                /// <summary>
                /// The enabled codes keep the high bit clear, so they pass Updatable.
                /// </summary>
                public const int UpdateEnabled = 0x00000001;
                public const int UpdateEnabledWithUpdate = 0x00000002;
                /// <summary>
                /// The not-enabled codes are the mask plus a small reason number. For example,
                /// 0x10000001 = 0x10000000 + 1.
                /// </summary>
                public const int UpdateNotEnabledFormula = 0x10000001;
                public const int UpdateNotEnabledNonSumMeasure = 0x10000002;
                public const int UpdateNotEnabledVirtualCube = 0x10000003;
                public const int UpdateNotEnabledSecure = 0x10000005;
                public const int UpdateNotEnabledCalcLevel = 0x10000006;
                public const int UpdateNotEnabledCannotUpdate = 0x10000007;
                public const int UpdateNotEnabledInvalidDimensionType = 0x10000009;

                /// <summary>
                /// Reads the UPDATEABLE cell property as text and decides whether the cell may be
                /// written back to. Missing or unparsable input always means "not updatable".
                /// </summary>
                public static bool Updatable(string value)
                {
                    int intVal;
                    // The checks run left to right and stop at the first failure. A null or empty
                    // string returns false before parsing starts. Text that is not a plain
                    // invariant-culture integer also returns false instead of throwing. That
                    // includes hex text such as "0x10000001" or a value with thousands separators.
                    // Only a successfully parsed number reaches the bitwise test.
                    return !string.IsNullOrEmpty(value) && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out intVal) && Updatable(intVal);
                }

                public static bool Updatable(int value)
                {
                    // Every "not enabled" code in this class carries the 0x10000000 bit, and no
                    // "enabled" code does, so this one bitwise test classifies every value. For
                    // example, 0x10000007 & 0x10000000 equals the mask, which gives false.
                    // 0x00000002 & 0x10000000 is 0, which gives true. MaskEnabled (0) also gives
                    // true. Any value with that bit set counts as not updatable, even if it is not
                    // one of the listed codes. That includes every negative int: "-1" is
                    // 0xFFFFFFFF, so it returns false.
                    return (value & MaskNotEnabled) != MaskNotEnabled;
                }
            }

            /// <summary>
            /// Each action type is its own power of two, so values can be combined. For example,
            /// Url | Html = 3, and Report | Drillthrough = 384.
            /// </summary>
            public static class ActionTypes
            {
                /// <summary>
                /// Url
                /// </summary>
                public const int Url = 1;
                /// <summary>
                /// HTML Action
                /// </summary>
                public const int Html = 2;
                /// <summary>
                /// Statement
                /// </summary>
                public const int Statement = 4;
                /// <summary>
                /// Dataset
                /// </summary>
                public const int DataSet = 8;
                /// <summary>
                /// Rowset
                /// </summary>
                public const int RowSet = 16;
                /// <summary>
                /// CommandLine
                /// </summary>
                public const int CommandLine = 32;
                /// <summary>
                /// Proprietary
                /// </summary>
                public const int Proprietary = 64;

                /// <summary>
                /// Continues the power-of-two series so these combine without overlap: 128 = 2^7
                /// and 256 = 2^8.
                /// </summary>
                public const int Report = 128;
                public const int Drillthrough = 256;
            }

            /// <summary>
            /// Bit values that can be combined. For example, Bold | Underline = 5. Test for each
            /// style with a bitwise AND.
            /// </summary>
            public static class FontFlagValues
            {
                public const int Bold = 1;
                public const int Italic = 2;
                public const int Underline = 4;
                public const int Strikeout = 8;
            }
        }

        public static class Connection
        {
            public const string CustomConnectionType = "XL3_CONNECTION_TYPE"; // For 'Other' DataServices
            public const string WebServer = "XL3_WEB_CONNECTION_SERVER";
            public const string WebPath = "XL3_WEB_CONNECTION_PATH";
            public const string WebSharepoint = "XL3_WEB_CONNECTION_SHAREPOINT";
            public const string OriginalProxyConnectionXml = "XL3_PROXY_CONN_XML"; // this is just to have it for display in the connection dialog
            /// <summary>
            /// Where the connection's connectionstring was mapped from, or the value of the ConnectionKey attribute.
            /// </summary>
            public const string ConnectionMappedFromKey = "XL3_CONN_MAP_FROM_KEY";
            public const string UnmappedConnectionString = "XL3_CONN_MAP_UNMAPPED_CONNSTR";
            /// <summary>
            /// Every connection has a Container Guid that resides in the DB and Cube that were discovered using this connection. 
            /// If the connection is between objects then this is empty and the specific ones set instead.
            /// For providers this may be an empty string as there's no containership whatsoever.
            /// </summary>
            public const string ContainerGuid = "XL3_CONTAINER_GUID";
            /// <summary>
            /// Obsolete: Use a normal connection builder Standard Security with BearerAccessToken property instead.
            /// </summary>
            public const string BearerAccessToken = "BearerAccessToken";
            /// <summary>
            /// The access token if the connection supports Blob tokens for on-line creation of a Catalog.
            /// </summary>
            public const string AuthToken = "XL3_AUTHTOKEN";
            public const string AuthPerDatabase = "XL3_AUTHPERDB";
            public const string InternStrings = "XL3_INTERN_STRINGS";
            /// <summary>
            /// If specified, this is the Caption of the Server the connection refers to.
            /// This is because for certain connection strings which refer to a file, effectively a server is built per file,
            /// but this information isn't available from the connection string.
            /// </summary>
            public const string ServerCaption = "XL3_SERVER_CAPTION";
            /// <summary>
            /// If specified, this is the Caption of the Database the connection refers to.
            /// This is because for certain connection catalogs (eg. IBM_DB2), the catalog caption
            /// cannot be determined from a catalog query, as individual catalogs are identified by the 
            /// connection string, not the catalog name.
            /// </summary>
            public const string DatabaseCaption = "XL3_DATABASE_CAPTION";
            /// <summary>
            /// If specified, this is the Caption of the Cube the connection refers to.
            /// This is because for certain connection cubes (eg. MDMTM1), the cube caption
            /// cannot be determined from a cube query, as individual cubes are identified by the 
            /// connection string and sometimes the cube name.
            /// </summary>
            public const string CubeCaption = "XL3_CUBE_CAPTION";
            /// <summary>
            /// If specified, this is that returned from SchemaGuid in provider hierarchy.
            /// </summary>
            public const string DatabaseGuid = "XL3_DB_GUID";

            public const string OfflineCubeGuid = "XL3_OFFLINE_CUBE_GUID";
            public const string DefaultMeasureOverride = "XL3_DEFAULT_MEASURE_OVERRIDE";

            /// <summary>
            /// Plain names without the XL3_ prefix, such as "Roles", "CustomData" and
            /// "EffectiveUserName". These look like standard connection string keywords, not
            /// internal metadata keys.
            /// </summary>
            public const string Roles = "Roles";

            public const string ExcelConnectionRange = "XL3_EXCELCONNECTIONRANGE";
            public const string MashupConnections = "XL3_MASHUPCONNECTIONS";

            /// <summary>
            /// If the connection has a non person token. Used with GenericProvider/Plus.
            /// This can be used with Customer Applications such as GenericProvider/Plus to authentication and/or or reconnect 
            /// to a provider based upon some security or project unique value.
            /// </summary>
            public const string SecurityToken = "XL3_SECURITYTOKEN";

            /// <summary>
            /// If the connection should include metadata for the resultset. 
            /// </summary>
            public const string MetadataEnabled = "XL3_METADATA";

            public const string ShowHiddenObjects = "XL3_SHOWHIDDEN";

            /// <summary>
            /// This hidden dimension's member identifies the Sandbox to use. Usually with LoginProvider or PowerBI.
            /// </summary>
            public const string Sandbox = "XL3_SANDBOX";
            /// <summary>
            /// The caption of the database that is used for the power bi datasource connections.
            /// To be overriden by analytic provider in case of creating new datasource.
            /// </summary>
            public const string PowerBIDatabaseName = "XL3PbiDbCaption";
            /// <summary>
            /// Do not set this value on the connection string. 
            /// </summary>
            public const string EffectiveUserName = "EffectiveUserName";

            public const string CustomData = "CustomData";

            /// <summary>
            /// Contains a space. Any code that builds or splits key lists on whitespace must keep
            /// this key whole.
            /// </summary>
            public const string Extended = "Extended Properties";
            
            /// <summary>
            /// Not meant to be exposed to DATA$CONNECTION and is just for the pathological case
            /// where we have a Proxy module and we want to instruct the GetDocumentRoot of the provider module to create
            /// catalogs that use the underlying caption rather than the aliased one. 
            /// </summary>
            public const string UseCubeAliasAsCaption = "XL3_USE_CUBE_ALIAS_AS_CAPTION";
            /// <summary>
            /// Not meant to be exposed to DATA$CONNECTION and is just for the pathological case
            /// where we have a Proxy module and we want to instruct the GetDocumentRoot of the 
            /// provider module to create
            /// catalogs that use the underlying caption rather than the aliased one. 
            /// This one uses the current culture's alias when constructing captions.
            /// </summary>
            public const string UseCubeCultureAliasAsCaption = "XL3_USE_CUBE_CULTURE_ALIAS_AS_CAPTION";
            public const string UseTabularTranslationAsCaption = "XL3_USE_TABULAR_TRANSLATION_AS_CAPTION";
            /// <summary>
            /// This value points to the key name holding key value pairs that are replaced on connection.
            /// </summary>
            public const string SQLContextKey = "talmevio_context";
            /// <summary>
            /// SQLContext is used for some provider to specify its SQLContext.
            /// </summary>
            public const string SQLContext = "XL3_SQLCONTEXT";
            public const string Port = "XL3_PORT";
            public const string Tenant = "XL3_TENANT";
            public const string Usage = "XL3_USAGE";
            /// <summary>
            /// The type of sign-in that was used to connect to the provider.  See SignInTypes.
            /// </summary>
            public const string SignInType = "XL3_SIGNINTYPE";

            public const string MetadataAdapter = "XL3_METADATA_ADAPTER";

            /// <summary>
            /// These are static fields, not constants. Assigning to any of them changes the key for
            /// every user in the process.
            /// </summary>
            public static class OAuth
            {
                public static string State = "XL3_OAUTH_STATE";
                public static string Nonce = "XL3_OAUTH_NONCE";
                public static string CodeVerifier = "XL3_OAUTH_CODE_VERIFIER";
            }

            /// <summary>
            /// None is 0, so a default value means no metadata adapter.
            /// </summary>
            public enum MetadataAdapters
            {
                None = 0,
                Lordanor = 1
            }

            /// <summary>
            /// Standard is 0, so a default value means the standard sign-in.
            /// </summary>
            public enum SignInTypes
            {
                /// <summary>
                /// No special form of connect was used.
                /// </summary>
                Standard = 0,
                /// <summary>
                /// The sign in prompt always has to appear.
                /// </summary>
                ForcePrompt = 1
            }
        }

        /// <summary>
        /// A public class so that we can have arbitrary isCommand properties in our XML NAMED_COLLECTION.
        /// </summary>
        public static class Command
        {
            /// <summary>
            /// Specifies what to do in cases of ambiguity
            /// </summary>
            public const string MdxMissingMemberMode = "MDXMissingMemberMode";

            /// <summary>
            /// The values a command's MDXMissingMemberMode can take. The comparisons made elsewhere
            /// determine whether their case matters.
            /// </summary>
            public class MdxMissingMemberModes
            {
                public const string Error = "Error";
                public const string Ignore = "Ignore";
            }
        }

        /// <summary>
        /// Keys for the parameter rows of executable scripts.
        /// </summary>
        public static class ExecutableScriptParameter
        {
            public const string Name = "SCRIPTPARAM_NAME";
            public const string Type = "SCRIPTPARAM_TYPE";
            public const string DataType = "SCRIPTPARAM_DATATYPE";
            public const string Value = "SCRIPTPARAM_VALUE";
            public const string Prompt = "SCRIPTPARAM_PROMPT";

            /// <summary>
            /// The SCRIPT_DEF attribute is specified on the script and holds an enum of 'TYPE'. There are two in the model - for File or Value.
            /// </summary>
            public class Types
            {
                /// <summary>
                /// Type values for script parameters. A parameter is either a value or a file.
                /// </summary>
                public const string Value = "SCRIPTPARAMTYPE_VALUE";
                public const string File = "SCRIPTPARAMTYPE_FILE";
            }
        }

        /// <summary>
        /// Holds all the properties for TalmeVioTM1.dll.
        /// Note: some properties are located in Essbase and Provider classes.
        /// </summary>
        public static class TM1
        {
            /// <summary>
            /// A public class so that we can have arbitrary allocation method properties in our XML NAMED_COLLECTION.
            /// </summary>
            public class AllocationMethod
            {
                /// <summary>
                /// Spread input directly to cube.
                /// </summary>
                public const string CubeSpread = "TM1_CUBE_SPREAD";
                /// <summary>
                /// Spread using TM1 cellset spreading.
                /// </summary>
                public const string CellsetSpread = "TM1_CELLSET_SPREAD";
            }

            /// <summary>
            /// Defines the dimension properties specific to a TM1 cube.
            /// They are the same for all connection types.
            /// </summary>
            public static class Dimension
            {
                /// <summary>
                /// The dimension unique name assigned to the hidden first dimension.
                /// </summary>
                public const string SandboxesDimensionUniqueName = "[Sandboxes]";
                /// <summary>
                /// The dimension ordinal that identifies the hidden Sandbox dimension.
                /// </summary>
                public const int SandboxesDimensionOrdinal = 0;
                /// <summary>
                /// Flag set to identify that the dimension is localized and can have different aliases for each
                /// language the cube supports.
                /// </summary>
                public const string Localized = "TM1_LOCALIZED";
                /// <summary>
                /// The dimension ordinal is parsed first. A missing DIMENSION_ORDINAL key, or a
                /// value that is not an integer, throws even when the unique name would not have
                /// matched. A missing DIMENSION_UNIQUE_NAME key throws only when the ordinal is 0.
                /// Both conditions must hold, so a dimension at ordinal 0 with another name is not
                /// the sandbox dimension. The literal keys are the same strings as
                /// Properties.Dimension.Ordinal and Properties.Dimension.UniqueName.
                /// </summary>
                public static bool IsSandbox(System.Collections.Generic.Dictionary<string, string> dimProps)
                {
                    return
                        int.Parse(dimProps["DIMENSION_ORDINAL"], System.Globalization.CultureInfo.InvariantCulture) == TM1.Dimension.SandboxesDimensionOrdinal
                        &&
                        dimProps["DIMENSION_UNIQUE_NAME"] == TM1.Dimension.SandboxesDimensionUniqueName;
                }
            }

            /// <summary>
            /// Defines the catalog properties specific for the TM1 server.
            /// They are the same regardless of connecting to admin host or specific database.
            /// </summary>
            public static class Catalog
            {
                public const string ProductVersion       = "TM1_PRODVER";
                public const string PortNumber           = "TM1_PORTNO";
                public const string ClientMessagePortNumber = "TM1_CLIENTMSGPORTNO";
                public const string HTTPPortNumber       = "TM1_HTTPPORTNO";
                public const string UsingSSL             = "TM1_USINGSSL";
                public const string SecurityPackageName  = "TM1_SECPKGNAME";
                public const string ServicePrincipalName = "TM1_SPN";
                public const string IntegratedSecurityMode = "TM1_INTSECMODE";
                public const string ClientCAMURI = "TM1_CLIENTCAMURI";
                public const string ClientPingCAMPassport = "TM1_CLIENTPINGCAMPASSPORT";
                public const string IPAddress = "TM1_IPADDR";
                public const string IPv6Address = "TM1_IPV6ADDR";
                /// <summary>
                /// Holds a boolean.
                /// </summary>
                public const string AcceptingClients = "TM1_ACCEPTCLIENTS"; // Boolean value denoting that client are allowed to connect to this TM1 server. It is true by default and usually set to false when server admin wants to perform maintenance without users connected.
            }

            /// <summary>
            /// Defines the connection properties expected in the connection string.
            /// Using this when connecting directly to the admin hosted server will
            /// produce a connection to the Databases schema first.
            /// </summary>
            public static class Connection
            {
                public const string DatabaseUrl     = "XL3_TM1_DB_URL";
                public const string UseServerAsHost = "XL3_TM1_USE_SERVER_AS_HOST";
                public const string CAMNamespace    = "XL3_TM1_CAM_NAMESPACE";
                public const string SessionID       = "XL3_TM1_SESSION_ID";
                /// <summary>
                /// Name of the session cookie. This is not a metadata key, unlike the XL3_ keys
                /// around it.
                /// </summary>
                public const string SessionCookieName = "TM1SessionId";
                public const string RestSubstringOf = "TM1_REST_SUBSTRINGOF";
            }
            /// <summary>
            /// Defines the cube properties specific to TM1 cubes.
            /// These are the same for all connection types.
            /// </summary>
            public static class Cube
            {
                /// <summary>
                /// Flag set to identify that the cube is localized and that
                /// a culture string can be passed as a cube session calc.
                /// </summary>
                public const string Localized = "TM1_LOCALIZED";
            }
            /// <summary>
            /// Defines the edge properties specific to TM1 cubes.
            /// These are the same for all connection types.
            /// </summary>
            public static class Edge
            {
                /// <summary>
                /// The edge's weight.
                /// </summary>
                public const string Weight = "TM1_EDGE_WEIGHT";
            }
            /// <summary>
            /// Defines the hierarchy properties specific to TM1 cubes.
            /// These are the same for all connection types.
            /// </summary>
            public static class Hierarchy
            {
                /// <summary>
                /// The default alias for localized hierarchies.
                /// This property will only show up if localization is enabled.
                /// </summary>
                public const string DefaultAlias = "TM1_DEFAULT_ALIAS";
                /// <summary>
                /// If alias from TM1 is used this is the default alias from CUBE
                /// </summary>
                public const string DefaultAliasFromCube = "TM1_DEFAULT_CUBE_ALIAS";
                /// <summary>
                /// If alias from TM1 is used this is the default alias from Cultures
                /// </summary>
                public const string DefaultAliasFromCultureName = "TM1_DEFAULT_CULTURE_ALIAS";

                /// <summary>
                /// The hierarchy unique name assigned to the hidden first dimension.
                /// </summary>
                public const string SandboxesHierarchyUniqueName = "[Sandboxes].[Sandboxes]";
                /// <summary>
                /// The hierarchy name that contains the leaf members.
                /// </summary>
                public const string LeavesHierarchyName = "Leaves";
            }
            /// <summary>
            /// Defines the level properties specific to TM1 cubes.
            /// These are the same for all connection types.
            /// </summary>
            public static class Level
            {
                /// <summary>
                /// The number of the level from the cube.
                /// Because of the huge numbers of populated levels this is cached per dimension.
                /// </summary>
                public const string Number = "TM1_LEVEL_NUMBER";
            }

            /// <summary>
            /// Defines the member properties specific to TM1 cubes.
            /// All of these would not exist if DisableCubeSpecificProperties is true.
            /// They are the same for all connection types.
            /// </summary>
            public static class Member
            {
                /// <summary>
                /// The actual level depth of the member (for comparison with TM1_LEVEL_NUMBER)
                /// </summary>
                public const string LevelNumber = "TM1_MEMBER_LEVELNUMBER";
                /// <summary>
                /// The element type.
                /// </summary>
                public const string ElementType = "TM1_ELEMENT_TYPE";
                /// <summary>
                /// The number of parents the element has.
                /// </summary>
                public const string ParentCount = "TM1_PARENT_COUNT";
                /// <summary>
                /// The weight of this parent/child relationship.
                /// </summary>
                public const string Weight = "TM1_MEMBER_WEIGHT";
            }

            /// <summary>
            /// Defines the member_property properties specific to TM1 cubes.
            /// These are the same for all connection types.
            /// </summary>
            public static class MemberProperty
            {
                public const string Type = "TM1_MEMBERPROPERTY_TYPE";
            }
            /// <summary>
            /// Defines the set properties specific to TM1 cubes.
            /// These are the same for all connection types.
            /// </summary>
            public static class Set
            {
                /// <summary>
                /// The name or alias of the set.
                /// </summary>
                public const string Name = "TM1_SET_NAME";
                /// <summary>
                /// The number of members in the set.
                /// </summary>
                public const string Cardinality = "TM1_SET_CARDINALITY";
                /// <summary>
                /// Defines the source of a set. Can be a Session, Private or Public set.
                /// </summary>
                public const string Source = "TM1_SET_SOURCE";

                /// <summary>
                /// Defines a static class containing the possible values for the
                /// metadata column "TM1_SET_SOURCE".
                /// </summary>
                public static class Sources
                {
                    /// <summary>
                    /// Public set
                    /// </summary>
                    public const string Public = "PUBLIC";
                    /// <summary>
                    /// Private set
                    /// </summary>
                    public const string Private = "PRIVATE";
                    /// <summary>
                    /// Session set (created adhoc in MDX)
                    /// </summary>
                    public const string Session = "SESSION";
                }
            }
            /// <summary>
            /// Defines the view properties specific to TM1 cubes.
            /// These are the same for all connection types.
            /// </summary>
            public static class View
            {
                /// <summary>
                /// Type of view - Native, MDX or Calculated
                /// </summary>
                public const string Type = "TM1_VIEW_TYPE";
                /// <summary>
                /// Specifies whether the view is private
                /// </summary>
                public const string IsPrivate = "TM1_VIEW_ISPRIVATE";
            }
        }



        /// <summary>
        /// Properties that are present when connected to Lordanor.
        /// Lordanor specific catalog properties.
        /// </summary>
        public static class Lordanor
        {
            public static class Catalog
            {
                /// <summary>
                /// The same "JSON" key is also used by Cube, Dimension, Hierarchy, Set and
                /// VirtualCube. The key names only tell values apart within one object's property
                /// row.
                /// </summary>
                public const string Json                   = "JSON";
                public const string WebApiUrl              = "WEB_API_URL";
                /// <summary>
                /// The connection string used by AS when Lordanor acts as the provider for the active cube.
                /// If can be overridden using a Connection Support property, LORDANOR_ANALYSIS_SERVICES_CS, of the connection.
                /// </summary>
                public const string AnalysisServicesCS     = "SSAS_CS";
                public const string IsFCRChallenger        = "IS_FCR_CHALLENGER";
                public const string IsAXLChallenger        = "IS_AXL_CHALLENGER";

                /// <summary>
                /// Assigned once in the static constructor and read-only outside this class.
                /// </summary>
                public static Guid SecuritySchemaGuid { get; private set; }

                static Catalog()
                {
                    SecuritySchemaGuid = new Guid("9D2A5F98-93A3-4CAD-BA20-85D709C7D52C");
                }
            }

            /// <summary>
            /// Properties that are present when connected to Lordanor.
            /// Lordanor specific connection properties (can also have ConnectionSupport properties, see below).
            /// </summary>
            public static class Connection
            {
                public const string WebApiUrl    = "XL3_WEB_API_URL";   // In some rare cases Lordanor will proxy another Lordanor server and this will be returned from the proxy target.
                public const string FromWebApi   = "XL3_FROM_LORDANOR_WEB_API_URL";
                public const string FromTenant   = "XL3_FROM_LORDANOR_TENANT";
                public const string FromModel    = "XL3_FROM_LORDANOR_MODEL";
                public const string LordanorModelName = "XL3_LORDANOR_MODEL_NAME"; // Connect with number or name - this is the response we get back asking for the actual number.
                public const string Culture = "XL3_LORDANOR_CULTURE";
            }


            /// <summary>
            /// ConnectionSupport specific to Lordanor.
            /// Can be set in connection string or the 'Clear local adhoc' action on the Connect page.
            /// </summary>
            public static class ConnectionSupport
            {
                // Boolean
                public const string MemberMerging         = "XL3_LORDANOR_MEMBER_MERGING"; // Member mode.
                /// <summary>
                /// Each key holds a boolean, as the group comment says.
                /// </summary>
                public const string WritebackByName       = "XL3_LORDANOR_WRITEBACK_BY_NAME";
                public const string BaseKey               = "XL3_LORDANOR_BASE_KEY";
                public const string ServerQueryMode       = "XL3_LORDANOR_SERVERQUERYMODE"; // If Lordanor is acting as the provider, will not resolve anything server side by default.
                public const string DimensionMultiQuery   = "XL3_LORDANOR_DIMMULTIQRY";
            }
            
            /// <summary>
            /// Lordanor specific cube properties.
            /// </summary>
            public static class Cube
            {
                /// <summary>
                /// If the cube is using the Lordanor managed cache or not.
                /// </summary>
                public const string Managed               = "MANAGED"; // 1 or 0
                /// <summary>
                /// The cube definition JSON.
                /// </summary>
                public const string Json                  = "JSON"; // Must be a string - cube definition JSON - though you may receive other values representing the cube.
                /// <summary>
                /// Denotes whether this is the default cube definition on the server or a custom cube context.
                /// Only present when connecting to a provider directly.
                /// </summary>
                public const string DefaultConsolidationModel = "ISDEFAULTCONSOL";
            }

            /// <summary>
            /// Lordanor specific Datasource properties.
            /// </summary>
            public static class Datasource
            {
                public const string Name                  = "Name";
                public const string Provider              = "Provider";
                public const string Type                  = "Type";
            }

            /// <summary>
            /// Lordanor specific Dimension properties.
            /// </summary>
            public static class Dimension
            {
                // Microsoft includes their dim role_type property so keys can work properly with smart finder etc.
                public const string Json                  = "JSON"; // of dimension in dimjson
                public const string Role                  = "ROLE"; // role in cube
                public const string DimensionType         = "LORDANOR_TYPE";
                public const string TimeBased             = "LORDANOR_TIME_BASED"; // AS doesn't know if a dim is a time dim or dim type time (it is), so... we have this
            }

            /// <summary>
            /// Lordanor specific Hierarchy properties.
            /// </summary>
            public static class Hierarchy
            {
                public const string Json                  = "JSON"; // of hierarchy in hierjson
                public const string MaxDepth              = "MAX_DEPTH"; // for users/actions/pickers/validations etc.
                public const string DefaultInputMember     = "DEFAULT_INPUT_MEMBER";
                public const string DefaultReportingMember = "DEFAULT_REPORTING_MEMBER";
            }

            /// <summary>
            /// Lordanor specific Set properties.
            /// </summary>
            public static class Set
            {
                public const string Json = "JSON"; // of EDM. Related dims will be the same for all sets of the same name in the same cube, just optional for sets with no related dims.
            }

            /// <summary>
            /// Lordanor specific Tag properties.  Used by ExecuteRequestOrig.
            /// </summary>
            public static class Tag
            {
                public const string UniqueName            = "UNIQUE_NAME"; // [dim].[Hierarchy].[Tag Name]
                public const string Hierarchy             = "HIERARCHY_UNIQUE_NAME";
                public const string Name                  = "TAG_NAME";
                public const string IDs                   = "TAG_IDS"; // Comma-separate list of ids for the tag. Not public in comp model.
            }

            /// <summary>
            /// Lordanor specific VirtualCube properties.
            /// </summary>
            public static class VirtualCube
            {
                public const string Json                  = "JSON"; // of cube def
            }
        }

        /// <summary>
        /// Properties specific to connecting through the Dorrilia dataserver.
        /// </summary>
        public static class Dorrilia
        {
            /// <summary>
            /// Connection specific properties.
            /// </summary>
            public static class Connection
            {
                /// <summary>
                /// Dorrilia customer ID.
                /// </summary>
                public const string CustomerId = "ANA_CUSTOMER_ID";
                /// <summary>
                /// Workspace specific customer ID.
                /// </summary>
                public const string WorkspaceId = "ANA_WORKSPACE_ID";
                /// <summary>
                /// Workspace specific base URL.
                /// </summary>
                public const string BaseUrl = "ANA_WORKSPACE_BASE_URL";
                /// <summary>
                /// User's credentials ID. Used to track usage.
                /// </summary>
                public const string Email = "ANA_EMAIL";
                /// <summary>
                /// A flag set to "att" it tells Dorrilia we want to use header tokens for auth and session tracking.
                /// </summary>
                public const string SessionCookieName = "att";
                /// <summary>
                /// Colon delimited URIs that are used by Dorrilia for authenticating and login.
                /// </summary>
                public const string Urls = "ANA_URLS";
            }

            /// <summary>
            /// Catalog specific properties.
            /// </summary>
            public static class Catalog
            {
                /// <summary>
                /// Dorrilia customer ID.
                /// </summary>
                public const string CustomerId = "ANA_CUSTOMER_ID";
                /// <summary>
                /// Workspace specific customer ID.
                /// </summary>
                public const string WorkspaceId = "ANA_WORKSPACE_ID";
                /// <summary>
                /// Workspace specific base URL.
                /// </summary>
                public const string BaseUrl = "ANA_WORKSPACE_BASE_URL";
            }

            /// <summary>
            /// Properties that are set on dimensions.
            /// </summary>
            public static class Dimension
            {
                /// <summary>
                /// The Dorrilia id for the dimension.
                /// </summary>
                public const string Id = "ANA_ID";
                /// <summary>
                /// The number of children in the dimension.
                /// </summary>
                public const string Cardinality = "ANA_CARDINALITY";
            }

            /// <summary>
            /// Properties that are set on cubes.
            /// </summary>
            public static class Cube
            {
                /// <summary>
                /// The start and end of time range as a string.
                /// Example: 2019-10-01T00:00:000Z 2024-09-01T00:00Z
                /// </summary>
                public const string TimeRange = "ANA_CUBE_TIMERANGE";
                /// <summary>
                /// The time scale for the time range.
                /// </summary>
                public const string TimeScale = "ANA_CUBE_TIMESCALE";
                /// <summary>
                /// The name of the data module within the workspace.
                /// </summary>
                public const string ModulePrivateJson = "ANA_CUBE_MODULE_JSON";
                /// <summary>
                /// The internal index of the view within the data module.
                /// </summary>
                public const string ViewIndex = "ANA_CUBE_VIEW_INDEX";
                /// <summary>
                /// The version number of the cube holding information on updates to the metadata.
                /// </summary>
                public const string ModelDefinitionSerialNumber = "ANA_CUBE_MODDEFSERNO";
            }

            /// <summary>
            /// Properties that are set on executable scripts.
            /// </summary>
            public static class ExecutableScript
            {
                public const string Type = "ANA_SCRIPT_TYPE";
                public const string SubType = "ANA_SCRIPT_SUBTYPE";
                public const string Json = "ANA_SCRIPT_JSON";
            }

            /// <summary>
            /// Properties that are set on hierarchies.
            /// </summary>
            public static class Hierarchy
            {
                /// <summary>
                /// The Dorrilia id for the hierarchy.
                /// </summary>
                public const string Id = "ANA_ID";
                /// <summary>
                /// Private JSON returned from Dorrilia defining the dimension.
                /// </summary>
                public const string Definition = "ANA_DIMDEF";
            }

            /// <summary>
            /// Measure members will refer to a dimension picklist to translate the dimension to string values.
            /// </summary>
            public static class Measure
            {
                /// <summary>
                /// These are static fields, not constants. They can be reassigned at run time, and
                /// the change affects every reader in the process.
                /// </summary>
                public static string DimensionPicklist = "ANA_MEAS_DIM_PICKLIST";
                public static string DataType = "ANA_MEAS_DATA_TYPE";
                /// <summary>
                /// Number, percentage, currency, date, text, boolean, timespan, timerange, timepoint.
                /// </summary>
                public static string Style = "ANA_MEAS_STYLE";
                public static string BreakbackEnabled = "ANA_MEAS_BREAKBACK_ENABLED";
                public static string PeriodType = "ANA_MEAS_PERIODTYPE";
                /// <summary>
                /// Dorrilia can tell you if a measure view is a subsidiary view or not. These values can be:
                /// Non break all; Break all; Non break current only; Break current only;
                /// </summary>
                public static string IsSubsidiaryView = "ANA_MEAS_IS_SUBSIDIARY_VIEW";
                /// <summary>
                /// If this measure is based on a line or is a calculation based upon other lines, they represent the formula.
                /// </summary>
                public static string Formula = "ANA_MEAS_FORMULA";
            }
        }
        public static class Britevio
        {
            /// <summary>
            /// Britevio Schema Dimension
            /// </summary>
            public class Dimension
            {
                /// <summary>
                /// Parent Child specific property
                /// </summary>
                public const string MaxLevel = "INC_MAXLEVEL";
            }
            /// <summary>
            /// Britevio Schema Hierarchy
            /// </summary>
            public class Hierarchy
            {
                /// <summary>
                /// Parent Child specific property
                /// </summary>
                public const string IsDefault = "INC_ISDEFAULT";
            }
            /// <summary>
            /// Britevio Schema Column
            /// </summary>
            public static class Column
            {
                /// <summary>
                /// Table schema limitation in Admin Functionality forbidden usage of alias from other table is Expression
                /// </summary>
                public const string SchemalessTableAndColumnQueryName = "INC_SCHEMALESS_TABLEANDCOLUMN";
            }
            /// <summary>
            /// Britevio Provider Connection
            /// </summary>
            public static class Connection
            {
                /// <summary>
                /// Prior V 5.1, other V5.0, username needs to be encoded
                /// </summary>
                public const string EffectiveUserNameIsEncoded = "INC_USERNAME_ENCODED";
            }
            /// <summary>
            /// Britevio Server Cube
            /// </summary>
            public static class Cube
            {
                /// <summary>
                /// Logical schema ID to use for logical pyhsyical mapping
                /// </summary>
                public const string SchemaID = "INC_SCHEMA_ID";
            }
            /// <summary>
            /// Britevio global properties
            /// </summary>
            public static class Generic
            {
                public const string TableName = "INC_TABLENAME";
                public const string ColumnName = "INC_COLUMNNAME";
                public const string Expression = "INC_EXPRESSION";
                public const string DateHierarchyName = "INC_DATEHIERNAME";
                public const string DataType = "INC_DATATYPE";

                public const string SortTableName = "INC_SORTTABLENAME";
                public const string SortColumnName = "INC_SORTCOLUMNNAME";
                public const string SortExpression = "INC_SORTEXPRESSION";
            }
            /// <summary>
            /// Britevio Schema Measure
            /// </summary>
            public static class Measure
            {
                /// <summary>
                /// Same key strings as Properties.Column.TableName and Properties.Column.Name, so
                /// measure rows read with these names line up with column rows.
                /// </summary>
                public const string TableName = "XL3_TABLE_NAME";
                public const string ColumnName = "XL3_COLUMN_NAME";
            }
            /// <summary>
            /// Britevio Provier Server
            /// </summary>
            public static class Server
            {
                public const string RootUrl= "INC_ROOT_URL";
            }
            /// <summary>
            /// Britevio Schema Table 
            /// </summary>
            public static class Table
            {
                public const string HierarchyParentColumn = "INC_PCHIER_PARENT_COL";
                public const string HierarchyChildColumn = "INC_PCHIER_CHILD_COL";
            }
        }
        public static class Action
        {
            /// <summary>
            /// Same key as CellProperties.ActionType. The value is read with ActionTypes codes.
            /// </summary>
            public const string Type = "ACTION_TYPE";
            public const string Name = "ACTION_NAME";
            public const string Caption = "ACTION_CAPTION";
            public const string Description = "DESCRIPTION";
            public const string Content = "CONTENT";

            public static class CoordinateTypes
            {
                /// <summary>
                /// Coordinate kinds numbered 1 to 6 in sequence. They are single values, not flags,
                /// so they do not combine.
                /// </summary>
                public const int Cube = 1;
                public const int Dimension = 2;
                public const int Level = 3;
                public const int Member = 4;
                public const int Set = 5;
                public const int Cell = 6;
            }
        }

        /// <summary>
        /// Definitions used by allocation function.
        /// </summary>
        public static class AllocationMethod
        {
            /// <summary>
            /// Is no allocation should be performed, like in the case where we want to maintain the total without disturbing their individual values on a save.
            /// </summary>
            public const string NoAllocation = "NO_ALLOCATION";
            /// <summary>
            /// This simply applies/spreads the changes to the cells on offer based on the number of childless members returned by the the designation member expression.
            /// </summary>
            public const string EqualAllocation = "USE_EQUAL_ALLOCATION";
            /// <summary>
            /// Sometimes known as Equal Spread or Repeat. Increments the set of members from ExpressionValue by the specified amount. The allocation is based on an even split of the increment.
            /// Eg. A single parent version, with 10 values displaying that total = 10 in cells 0 to 10. To allocated 20*10 = 200 as the total across all cells, you would enter the 200 increment into the Expression Value parameter.
            /// As there are only 10 cells, each would get split the increment by 10 (with a remainder of 2 being added to the first value of the set). This takes as resulting cell set to be 24,20,20,20,20,20,20,20,20,20.
            /// </summary>
            public const string EqualIncrement = "USE_EQUAL_INCREMENT";
            /// <summary>
            /// Uses an external data escape value from an adjacent dimension to spread the changes based upon the ratio, eg
            /// current saved data = 10,10,10 -> total 30. Now you want to save 0,30,60. Using a weighted allocation on escape value parameter supplied you can instruct the function not to simply spread the new value evenly, rather to spread it based upon an external value.
            /// </summary>
            public const string WeightedAllocation = "USE_WEIGHTED_ALLOCATION";
            /// <summary>
            /// Much the same as weighted allocation but used when you know the saved cell set might have a total of zero. Eg. current saved data = 0,0,0 -> total 0. Now you want to save 0,30,60.
            /// The total is made up of 3 cells eg. 0+0+0, this is a total of 0, as such the allocation expression generated by the server will likely throw an error reporting that the division b 0 undermines it.
            /// </summary>
            public const string WeightedIncrement = "USE_WEIGHTED_INCREMENT";
        }
        /// <summary>
        /// Properties belonging to DBSCHEMA_CALCULATION_DEPENDENCY.
        /// </summary>
        public static class CalculationDependencies
        {
            /// <summary>
            /// The type of object that this calculation depends upon.
            /// Not to be confused with REFERENCED_OBJECT_TYPE, which can belong to an object, cell or column.
            /// </summary>
            public const string ObjectType = "OBJECT_TYPE";
            /// <summary>
            /// The table that references the calculation.
            /// </summary>
            public const string Table = "TABLE";
            /// <summary>
            /// The object that references the calculation.
            /// </summary>
            public const string Object = "OBJECT";
            /// <summary>
            /// The expression referencing the calculation.
            /// </summary>
            public const string Expression = "EXPRESSION";
            /// <summary>
            /// The type of object that the calculation references.
            /// </summary>
            public const string ReferencedObjectType = "REFERENCED_OBJECT_TYPE";
            /// <summary>
            /// The table that the calculation references if referenced object type is a column.
            /// </summary>
            public const string ReferencedTable = "REFERENCED_TABLE";
            /// <summary>
            /// The object that the calculation references.
            /// </summary>
            public const string ReferencedObject = "REFERENCED_OBJECT";
            /// <summary>
            /// The Expression that the calculation references.
            /// </summary>
            public const string ReferencedExpression = "REFERENCED_EXPRESSION";
        }
        public static class Catalog
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int NameFieldPosition = 0;
            /// <summary>
            /// Returned from DISCOVER_MD_PROPERTIES.
            /// </summary>
            public const string Name = "CATALOG_NAME";
            public const string Caption = "XL3_CATALOG_CAPTION";
            public const string Description = "DESCRIPTION";
            /// <summary>
            /// Comma separated list of roles that can access the catalog.
            /// </summary>
            public const string Roles = "ROLES";
            public const string DateModified = "DATE_MODIFIED";
            /// <summary>
            /// In-place stores the server within the data source connection and modification of objects result in an immediate update to the server's metadata.
            /// In-Place is equivalent to the Data Station mode of Mda.
            /// </summary>
            public const string ServerMode = "XL3_SERVER_MODE"; // In-Place is equivalent to the Data Station mode of Mda.
            public const string TabularMode = "XL3_TABULAR_MODE";
            public const string DisplayFolder = "XL3_DISPLAY_FOLDER";
            public const string FunctionalAreas = "XL3_MODEL_FUNC_AREAS";
            public const string DimensionUsage = "XL3_MODEL_DIM_USE";
            public const string Tags = "XL3_MODEL_TAGS";
            public const string MeasureUsage = "XL3_MODEL_MEAS_USE";
        }
        /// <summary>
        /// Properties belonging to DBSCHEMA_COLUMN_CALCULATIONS.
        /// </summary>
        public static class ColumnCalculation
        {
            public const string Name = "NAME";
            public const string Caption = "CAPTION";
            public const string Expression = "EXPRESSION";
            public const string DataType = "DATA_TYPE";
        }
        public static class ConnectionSupport
        {
            public const string SessionCalculations = "SESSION_CALCS";
            public const string DaxVarKeyword = "DAX_VAR";
            public const string CalculatedMemberInAggregate = "CALC_MEM_IN_AGG";
            public const string MemberFromAlias = "MEM_FROM_ALIAS";
            public const string WritebackBatchComment = "WRITEBACK_BATCH_COMMENT";
        }
        /// <summary>
        /// The following public class defines properties used throughout implementations
        /// and providers for CSDL (Conceptual Schema Definition Language) metadata.
        /// </summary>
        /// <remarks>
        /// Mappings are used for prefixing between AML,and CSDL.
        /// Namespaces are registered by plugins, where we have CSDL metadata, and Nav$Metadata
        /// providers convert into relevant managed objects.
        /// </remarks>
        public static class CsdlMetadata
        {
            /// <summary>
            /// An XmlDoc of our CSDL metadata.
            /// </summary>
            public const string Metadata = "METADATA";
        }
        public static class Cube
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int NameFieldPosition = 2;
            public const string Catalog = "CATALOG_NAME";
            public const string Name = "CUBE_NAME";
            public const string Type = "CUBE_TYPE";
            public const string DrillthroughEnabled = "IS_DRILLTHROUGH_ENABLED";
            public const string WriteEnabled = "IS_WRITE_ENABLED";
            public const string LastDataUpdate = "LAST_DATA_UPDATE";
            public const string Description = "DESCRIPTION";
            public const string Caption = "CUBE_CAPTION";
            public const string BaseCube = "BASE_CUBE_NAME";
            /// <summary>
            /// Used to get round servers that fail to sort existing order fields in the catalog. It indicates the process number which is maintained irrepesctive of datbase change.
            /// </summary>
            public const string Ordinal = "XL3_CUBE_ORDINAL";
            /// <summary>
            /// Used to denote a cube that can not be connected to - since model may be reloading and Essbase will report it as still available.
            /// </summary>
            public const string Disabled = "XL3_CUBE_DISABLED";
            /// <summary>
            /// If known, the unique name of the cube's measure hierarchy when connecting to Lordanor. Improves query performance.
            /// </summary>
            public const string MeasuresHierarchyUniqueName = "XL3_MEASURES_HIERARCHY_UNIQUE_NAME";
        }
        public static class CubeView
        {
            /// <summary>
            /// The view name is at position 3, after the catalog and cube names.
            /// </summary>
            public const int NameFieldPosition = 3;
            public const string Catalog = "CATALOG_NAME";
            public const string Cube = "CUBE_NAME";
            public const string Name = "CUBEVIEW_NAME";
            /// <summary>
            /// A computed display value to use in preference to the NAME. It is determined by the CUBEVIEW_CAPTION support property value.
            /// </summary>
            public const string Caption = "CUBEVIEW_CAPTION";
        }
        public static class Essbase
        {
            /// <summary>
            /// Essbase specific Dimension properties.
            /// </summary>
            public static class Dimension
            {
                /// <summary>
                /// The number of leaf nodes.
                /// </summary>
                public const string Cardinality = "ESS_CARDINALITY";
                /// <summary>
                /// The data used to populate the olapADCube::m_spDimFilters object in the olapCube. Can be cast to computeXSD::Model.cscolapCube_olapDimFilter.
                /// </summary>
                public const string Json = "ESS_JSON";
                /// <summary>
                /// The is the metadata of the cube. The attributes shown on each member is ultimately dependent upon what is set in the client's en-US.esm file.
                /// </summary>
                public const string OutlineJson = "ESS_OUTLINE_JSON";
            }
            /// <summary>
            /// Essbase specific Level properties.
            /// </summary>
            public static class Level
            {
                public const string Generation = "ESS_GENERATION";
            }
        }
        public static class EssbaseConnection
        {
            public const string AnalyticServer = "XL3_ANALYTIC_SERVER";
        }
        /// <summary>
        /// Properties belonging to DBSCHEMA_FUNCTIONS.
        /// </summary>
        public static class Function
        {
            public const string Name = "FUNCTION_NAME";
        }
        public static class Hierarchy
        {
            /// <summary>
            /// The fieldPosition of the USD field in the return row set.
            /// </summary>
            public const int UniqueNameFieldPosition = 5;
            /// <summary>
            /// USD which in MD is a string of the form "[Dimension].[Hierarchy]"
            /// </summary>
            public const string UniqueName = "HIERARCHY_UNIQUE_NAME";
            public const string Caption = "HIERARCHY_CAPTION";
            public const string Description = "DESCRIPTION";
            /// <summary>
            /// Returns a string that is the display name of the hierarchy. Hierarchy names are not required to be unique. However, each dimension must have at least one default Hierarchy.
            /// </summary>
            public const string Name = "HIERARCHY_NAME";
            public const string DefaultMember = "DEFAULT_MEMBER";
            public const string AllMember = "ALL_MEMBER";
            public const string DimensionUniqueName = "DIMENSION_UNIQUE_NAME";
            public const string DimensionType = "DIMENSION_TYPE";
            public const string DisplayFolder = "HIERARCHY_DISPLAY_FOLDER";
            public const string DimensionShared = "DIMENSION_IS_SHARED";
            public const string HierarchyVisible = "HIERARCHY_IS_VISIBLE";
            public const string Origin = "HIERARCHY_ORIGIN";
            public const string Cardinality = "HIERARCHY_CARDINALITY";
            public const string Ordinal = "HIERARCHY_ORDINAL";

            public const string LevelCount = "XL3_LEVEL_COUNT";

            /// <summary>
            /// A flags enum, so Visible | Hidden = 3 means both.
            /// </summary>
            [Flags]
            public enum Visibility
            {
                /// <summary>
                /// Visible is 1 and Hidden is 2. A value of 3 means both.
                /// </summary>
                Visible = 1,
                Hidden = 2
            }
        }
        public static class InterSystemsIris
        {
            public static class Dimension
            {
                /// <summary>
                /// Denotes whether a dimesion is a calculated hierarchy.
                /// </summary>
                public const string IsCalculated = "ISI_DIM_IS_CALC";
            }

            public static class Hierarchy
            {
                /// <summary>
                /// Iris can have two constants that are used as defaults for query axes based upon how many dimensions there are.
                /// If a hierarchy has 1 dimension, it should be XL3_DEFAULT_MEMBER as default for the query axis. 
                /// If a hierarchy has 2 or more dimensions, it should be stored in its own ISI_DEF_MEM_FOR_QUERY property that you should
                /// get and use from query syntax as appropriate.
                /// </summary>
                public const string DefaultMemberForQueryAxis = "ISI_DEF_MEM_FOR_QUERY";
                /// <summary>
                /// Denotes whether a hierarchy is a calculated hierarchy.
                /// </summary>
                public const string IsCalculated = "ISI_HIER_IS_CALC";
            }

        }
        public static class Keyword
        {
            /// <summary>
            /// Returned from DISCOVER_MD_KEYWORDS.
            /// </summary>
            public const string Name = "Keyword";
        }
        public static class Kpi
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int NameFieldPosition = 3;
            public const string MeasureGroup = "MEASUREGROUP_NAME";
            public const string Name = "KPI_NAME";
            public const string Caption = "KPI_CAPTION";
            public const string Description = "KPI_DESCRIPTION";
            public const string DisplayFolder = "KPI_DISPLAY_FOLDER";
            public const string ValueMemberUniqueName = "KPI_VALUE";
            public const string GoalMemberUniqueName = "KPI_GOAL";
            public const string StatusMemberUniqueName = "KPI_STATUS";
            public const string TrendMemberUniqueName = "KPI_TREND";
            public const string StatusImage = "KPI_STATUS_GRAPHIC";
            public const string TrendImage = "KPI_TREND_GRAPHIC";
            public const string ParentKpi = "KPI_PARENT_KPI_NAME";
            public const string Weight = "KPI_WEIGHT";
            public const string CurrentTimeMember = "KPI_CURRENT_TIME_MEMBER";
        }
        public static class LevelsPerUserInfo
        {
            public const string UniqueName = "LEVEL_UNIQUE_NAME";
            public const string ChildrenCardinality = "LEVEL_CARDINALITY";
        }
        public static class MeasureGroup
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int UniqueNameFieldPosition = 3;
            /// <summary>
            /// Unique name for a measure group.
            /// </summary>
            public const string Name = "MEASUREGROUP_NAME";
            /// <summary>
            /// The measure group unique name is at field position 3.
            /// </summary>
            public const string Caption = "MEASUREGROUP_CAPTION";
            public const string Order = "XL3_MEASUREGROUP_ORDER";
        }
        public static class MeasureGroupDimension
        {
            public const string MeasureGroupName = "MEASUREGROUP_NAME";
            public const string DimensionUniqueName = "DIMENSION_UNIQUE_NAME";
            public const string DimensionGranularity = "DIMENSION_GRANULARITY";
        }
        public static class Member
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int UniqueNameFieldPosition = 8;
            /// <summary>
            /// Zero-based position of the tree-operation field in member rows.
            /// </summary>
            public const int TreeOpFieldPosition = 11;
            /// <summary>
            /// USD which in MD is a string of the form "[Dimension].[Hierarchy].[Level].[Member]".
            /// Note that provider members must guarantee uniqueness.
            /// </summary>
            public const string UniqueName = "MEMBER_UNIQUE_NAME";
            /// <summary>
            /// The name of a member, may be different to the Caption of a member, though implementations may only use one value
            /// (provider members must guarantee a consistent value against MEMBER_UNIQUE_NAME).
            /// </summary>
            public const string Name = "MEMBER_NAME";
            /// <summary>
            /// The alias/caption of a member, may be different to the Name of a member.
            /// </summary>
            public const string Caption = "MEMBER_CAPTION";
            /// <summary>
            /// USD for Level. For dimension time, following the normal pattern, calendar is specically not a level. So the pattern is:
            /// - dimension: [Orders Date] -> Default Hierarchy: [Calendar],
            /// - hierarchy: [Orders Date].[Calendar] -> first level is: [Month],
            /// - level: [Orders Date].[Calendar].[Month] AKA USD
            /// - member: [Orders Date].[Calendar].[Month].[M07 2002] AKA USD
            /// </summary>
            public const string LevelUniqueName = "LEVEL_UNIQUE_NAME";
            /// <summary>
            /// Denotes the depth of the level of the member in the hierarchy.
            /// </summary>
            public const string LevelNumber = "LEVEL_NUMBER";
            /// <summary>
            /// Refer to DISCOVER_MEMBERS, pg 80, section 2.2.136 in Microsoft's SQL Server 2005 Analysis Services XML for Analysis (XMLA) Specification..
            /// </summary>
            public const string MemberType = "MEMBER_TYPE";
            /// <summary>
            /// USD for dimension
            /// </summary>
            public const string DimensionUniqueName = "DIMENSION_UNIQUE_NAME";
            /// <summary>
            /// USD for hierarchy
            /// </summary>
            public const string HierarchyUniqueName = "HIERARCHY_UNIQUE_NAME";
            public const string ChildrenCardinality = "CHILDREN_CARDINALITY";
            /// <summary>
            /// USD for Level.
            /// </summary>
            public const string ParentUniqueName = "PARENT_UNIQUE_NAME";
            /// <summary>
            /// The member key and the ordinal come back as text values in the row dictionary. They
            /// are not typed fields.
            /// </summary>
            public const string MemberKey = "MEMBER_KEY";
            public const string Ordinal = "MEMBER_ORDINAL";
            public const string Expression = "EXPRESSION";
            /// <summary>
            /// If known, a bool indicating whether or not we know a member has children.
            /// </summary>
            public const string HasChildren = "XL3_HAS_CHILDREN";
            /// <summary>
            /// A drill indicator when connecting to SqlGateway, which has extensive support for what indicates a parent in multiple different hierarchies.
            /// </summary>
            public const string DrillIndicator = "XL3_DRILL_INDICATOR";

            /// <summary>
            /// For when we ask for all tree members from provider.
            /// Bit flags so can be combined.
            /// </summary>
            [Flags]
            public enum TreeOps
            {
                /// <summary>
                /// Return children of start node.
                /// </summary>
                Children = 1,
                /// <summary>
                /// Return siblings of start node.
                /// </summary>
                Siblings = 2,
                /// <summary>
                /// Return parent of start node.
                /// </summary>
                Parent = 4,
                /// <summary>
                /// Return start node.
                /// </summary>
                Self = 8,
                /// <summary>
                /// Return all descendants of start node.
                /// </summary>
                Descendants = 16,
                /// <summary>
                /// Return all ancestors of start node.
                /// </summary>
                Ancestors = 32
            }
        }
        public static class MemberAlias
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int UniqueNameFieldPosition = 4;
            /// <summary>
            /// USD for member.
            /// </summary>
            public const string UniqueName = "MEMBER_UNIQUE_NAME";
            /// <summary>
            /// Returned from DISCOVER_MDMBER_ALIAS
            /// </summary>
            public const string Alias = "MEMBER_ALIAS";
            public const string Name = "ALIAS_NAME";
        }
        public static class MemberProperty
        {
            /// <summary>
            /// The USD pointing to the Dimension these properties belong to.
            /// </summary>
            public const string DimensionUniqueName = "DIMENSION_UNIQUE_NAME";
            /// <summary>
            /// The USD pointing to the Hierarchy these properties belong to.
            /// </summary>
            public const string HierarchyUniqueName = "HIERARCHY_UNIQUE_NAME";
            /// <summary>
            /// The USD pointing to the Level these properties belong to.
            /// </summary>
            public const string LevelUniqueName = "LEVEL_UNIQUE_NAME";

            /// <summary>
            /// Each type is a separate bit. For example, Member | System = 5.
            /// </summary>
            [Flags]
            public enum Types
            {
                Member = 1,
                Cell = 2,
                /// <summary>
                /// System is bit 4 and Blob is bit 8, so all four together make 15.
                /// </summary>
                System = 4,
                Blob = 8
            }
            /// <summary>
            /// Not exposed by MD, so will always be set to Visible in our connection's CleanMemberProperties list.
            /// </summary>
            [Flags]
            public enum Visiblity
            {
                /// <summary>
                /// Visible | Hidden gives 3.
                /// </summary>
                Visible = 1,
                Hidden = 2,
                All = Visible | Hidden
            }
            public const string Type = "PROPERTY_TYPE";
            /// <summary>
            /// The name of the property. Can be used in things like ^ member property or decorators, or from moD::Roles.
            /// Note: Microsoft dims, properties may be a compound of "[Dimension].[Hierarchy].[Property]",
            /// and this will have been cleaned out of ALL connections.
            /// </summary>
            public const string Name = "PROPERTY_NAME";
            /// <summary>
            /// To support consistent interaction with end users, the caption may not be the same as the underlying USD.
            /// </summary>
            public const string Caption = "PROPERTY_CAPTION";
            /// <summary>
            /// The data type of the property. See helper function Extensions.DatatypeEnumToString and Origami field datatypes.
            /// </summary>
            public const string DataType = "DATA_TYPE";
            /// <summary>
            /// Bool that denotes whether a property's visibility in the metadata. Hidden properties are "technical" properties. 
            /// Be sure to check that a task can work with hidden properties before making them available to the UI.
            /// </summary>
            public const string Visible = "PROPERTY_IS_VISIBLE";
            public const string Visibility = "PROPERTY_VISIBILITY";
            /// <summary>
            /// The unique name of the member property in Origami. By default Hyperion's existing format of USD is used: [proptype].[propname].
            /// </summary>
            public const string UniqueName = "XL3_UNIQUE_NAME";
        }
        /// <summary>
        /// Microsoft specific properties returns when connecting to any provider, which can only be MDMODLAP of course, where the actual name of the server is different to the URL specified.
        /// </summary>
        public static class Microsoft
        {
            public static class Connection
            {
                /// <summary>
                /// The Service/Server name to connect to.
                /// </summary>
                public const string ServerName = "XL3_MS_SERVER_NAME";
            }
        }
        public static class Provider
        {
            ///Provider properties.
            public const string Mdx = "MDX";
            public const string AttributeHierarchy = "ATTRIBUTE_HIERARCHY_SUPPORT";
            public const string CanHaveAttributeHierarchies = "CAN_HAVE_ATTR_HIERS";
            public const string DisplayFolder = "DISPLAY_FOLDER_SUPPORT";
            public const string MeasureGroup = "MEASUREGROUP_SUPPORT";
            /// <summary>
            /// Does this connection support kpi members.
            /// </summary>
            public const string Kpi = "KPI_SUPPORT";
            /// <summary>
            /// If the use_equal_allocation function is supported, this support option will identify the type. Null if not supported.
            /// </summary>
            public const string SpreadMethods = "SPREADING_METHODS";
            /// <summary>
            /// Is IIf supported. Else use Iif paradigm.
            /// </summary>
            public const string Iif = "IIF";
            /// <summary>
            /// Is Abs supported. Else use Iif paradigm.
            /// </summary>
            public const string Abs = "ABS";
            /// <summary>
            /// Is SearchCase supported. Else use Iif paradigm.
            /// </summary>
            public const string SearchedCase = "SEARCHED_CASE";
            /// <summary>
            /// Is LCase supported. Else use UCase or unsupported flag.
            /// </summary>
            public const string LCase = "LCase";
            public const string StrComp = "StrComp";
            /// <summary>
            /// Does InStr(Case-insensitive search, eg: "Arrow","arrow") need the extra argument passing to be case insensitive.
            /// </summary>
            public const string InstrCompareArg = "InstrCompareArg";
            /// <summary>
            /// Is Not supported.
            /// </summary>
            public const string Not = "Not";
            /// <summary>
            /// Does CStr() need to be applied to text parameters for the Like functions.
            /// </summary>
            public const string RequiresCStr = "CSTR";
            /// <summary>
            /// Does the NON EMPTY function exclude empties by default.
            /// </summary>
            public const string NonEmptyFunction = "NON_EMPTY_FUNC";
            /// <summary>
            /// Does the count function exclude empties in a set, or whether it just counts the set.
            /// </summary>
            public const string CountExcludesEmpty = "COUNTEXCLUDESEMPTY";
            /// <summary>
            /// To make distinguishing that the intersecting area is an actual member (even if null).
            /// </summary>
            public const string SelectNullAsMeasure = "SELECTNULLASMEASURE";
            /// <summary>
            /// Whether we should have one for the members on each axis.
            /// </summary>
            public const string MemberCaptionProperty = "MEMCAPPROP";
            /// <summary>
            /// Does the with clause require an apostrophe (defaults to true).
            /// </summary>
            public const string NoApostropheInWithClause = "NOAPOSTROPHEINWITHCLAUSE";
            /// <summary>
            /// Can a user use memebers on the axis that don't actually exist.
            /// </summary>
            public const string UserCanAddMembers = "USER_CAN_ADDMEMBERS";
            /// <summary>
            /// Some creative way to support a with member... attaching a hyperion/tm1 property etc.
            /// </summary>
            public const string WithMembersWithNoLevel = "WITH_MEM_NO_LEVEL";
            /// <summary>
            /// Whether we can use the * infix operator in query or not.
            /// </summary>
            public const string CrossjoinUseMultiply = "CROSSJOIN_USE_MULTIPLY";
            /// <summary>
            /// Is the generate function supported.
            /// </summary>
            public const string Generate = "GENERATE";
            /// <summary>
            /// Does something between a null (no way to represent as empty?) member and a set need an apostrophe.
            /// </summary>
            public const string NullBetweenOperand = "NULL_BETWEEN_OPERAND";
            /// <summary>
            /// Can a member's value over aggregated cells be given using MDX - as in Intersection ( AVG ( {A Set} ), Measures.Sales )
            /// </summary>
            public const string AggregateWithMeasureExpression = "AGGREGATE_MEASURE_EXPR";
            /// <summary>
            /// Is the name of the member updateable in the WITH statement.
            /// </summary>
            public const string CellUpdateable = "CELL_UPDATEABLE";
            public const string HierarchyUniqueNameInDimensionProperties = "HIER_UN_IN_DIM_PROPS";
            public const string SupportsWithMembers = "WITH_MEMBERS_SUPPORT";
            public const string SupportsCustomCalculations = "CUSTOM_CALCULATION_SUPPORT";
            /// <summary>
            /// For cancelling the Visible with member property.
            /// </summary>
            public const string WithMemberVisible = "WITHMEMBERVISIBLE";
            /// <summary>
            /// For stacked bar charts
            /// </summary>
            public const string WithMemberNull = "WITHMEMBERNULL";
            /// <summary>
            /// For cancelling the Caption with member property.
            /// </summary>
            public const string WithMemberCaption = "WITHMEMBERCAPTION";
            /// <summary>
            /// For pushback on RSQL, as not all members returned will have cell values!
            /// </summary>
            public const string UseDimensionUniqueNameOnWithMeasures = "USEDIMENSIONUNIQUENAMEONWITHMEASURES";
            /// <summary>
            /// Does the server support showing calculated measures as different member groups and nesting groups within folders.
            /// This feature would let Origami show the related member group for calculated members in delineated member groups and in the member group and display folder hierarchy in nested member groups.
            /// This has been implemented in Essbase using the members response.
            /// </summary>
            public const string CalculatedMeasureGroupsAndFolders = "SUPPORTSCALCULATEDMEASUREGROUPSANDFOLDERS";
            /// <summary>
            /// TM1 cube metadata can easily return estimates in place of cardinality. 
            /// If this support property is set (and we want accurate level member counts) we will have to 
            /// ask for a real member query count.
            /// </summary>
            public const string AccurateLevelMemberCounts = "ACCURATE_LEVEL_MEMBER_COUNTS";
            /// <summary>
            /// Some systems need global cubes to "exist" to bind sessions to do things like special sorting.
            /// </summary>
            public const string CreateGlobalCube = "CREATE_GLOBAL_CUBE";
            /// <summary>
            /// If a measure dimension can have its measures on multiple levels.
            /// </summary>
            public const string MeasuresOnMultipleLevels = "MEASURES_MULTI_LEVEL";
            /// <summary>
            /// If a measures must be referenced on every axis whether implicitly by catalog/cube resource or explicitly in the query.
            /// </summary>
            public const string MeasuresMustBeUsed = "MEASURES_MUST_BE_USED";
            /// <summary>
            /// If a measures must be referenced on every axis whether implicitly by catalog/cube resource or explicitly in the query.
            /// </summary>
            public const string MeasuresSignificantDigits = "MEASURES_SIGNIFICANT_DIGITS";
            /// <summary>
            /// Is nested tuples supported.
            /// For example Essbase Time_Properties.start_date regular prop as [TIME_PROPERTIES.START_DATE] is actually a DATE column. 
            /// It is a tuple of two, but you can't nest within an existing tuple.
            /// Removing an entry from a tuple, often leaves a member, in the case of essbase rather than a single entry tuple.
            /// </summary>
            public const string NestedValueTuples = "NESTED_VALUE_TUPLES";
            /// <summary>
            /// Tabular and computer databases will need a where to filter all measures. 
            /// Tabular databases cannot currently support nested calcs with table filters over multiple evaluations, mdx cannot filter tables.
            /// This property isn't required explicitly but we need to support filters in some way for computer and tabular providers.
            /// </summary>
            public const string ScopeIsolation = "SCOPE_ISOLATION";
            /// <summary>
            /// Indicates whether or not a cube supports the DISCOVER_MD_MEMBERS MEMBER_TYPE column.
            /// </summary>
            public const string MemberType = "MEMBER_TYPE";
            /// <summary>
            /// The string representation of the TRUE tabular type TabularCalculationType.Cell to indicate that the provider supports cell calcs. Not all tabular providers do, and Excel relies on it having WITHCELLCALCULATION.
            /// Note that TabularCalculationType.Cell will evaluate as true and not throw an exception. On the flags call, just return string "TRUE".
            /// </summary>
            public const string WithCellCalculation = "WITHCELLCALCULATION";
            /// <summary>
            /// Tabular databases have to hit four aggregation parts to serve a drillthrough.
            /// </summary>
            public const string DrillthroughEnabled = "IS_DRILLTHROUGH_ENABLED";
            public const string TabularRelationships = "TABULAR_RELATIONSHIPS";
            public const string Actions = "ACTIONS";
            public const string Existing = "EXISTING";
            public const string Exists = "EXISTS";
            public const string AddCalculatedMembers = "ADDCALCULATEDMEMBERS";
            public const string VisualTotals = "VISUALTOTALS";
            public const string CellProperties = "CELLPROPERTIES";
            /// <summary>
            /// A varchar2 for relational Lordanor's parent child embedded hierarchies, which can have the same name all over the dimension.
            /// Gives us a USD that actually works.
            /// </summary>
            public const string ParentUniqueNameInQuery = "PUN_IN_QRY";
            /// <summary>
            /// Present for TM1. Presence indicates that queries should not be terminated by an empty line in order to execute the query.
            /// </summary>
            public const string Comments = "Comments";
            /// <summary>
            /// Present for TM1
            /// </summary>
            public const string Variables = "VARIABLES";
            /// <summary>
            /// DISCOVER_MD_MEMBERS can return sub-level members.
            /// </summary>
            public const string LevelAttributes = "LEVEL_ATTRIBUTES";
            public const string Views = "VIEWS";
            public const string MultipleParents = "MULTIPLEPARENTS";
            public const string WriteableMemberDisplayInfoMask = "WRITEABLE_DISPINFO_MASK";
            public const string WriteableMemberDisplayInfoFlags = "WRITEABLE_DISPINFO_FLAGS";
            /// <summary>
            /// Companion to the UPDATEABLE mask bits in CellProperties.UpdateableValues.
            /// </summary>
            public const string UpdateableHoldMask = "UPDATEABLE_HOLD_MASK";
            /// <summary>
            /// Provider requires extra syntax after RETURN, like mandatory localization.
            /// </summary>
            public const string DrillthroughReturnClause = "DRILLTHROUGH_RETURN_CLAUSE";
            /// <summary>
            /// Should column name syntax be quoted in drillthrough. "ColumnName" AS "Column Name"
            /// </summary>
            public const string DrillthroughColumnAlias = "DRILLTHROUGH_COLUMN_ALIAS";
            public const string DrillthroughDimensionColumn = "DRILLTHROUGH_DIMENSION_COLUMN";
            /// <summary>
            /// If set to NOBOOLEAN, we won't bother asking the provider if the string 'true' or '1' are valid boolean responses on a boolean query.
            /// </summary>
            public const string BooleanLogic = "BOOLEAN_LOGIC";
            public const string LevelFunction = "LEVEL_FUNCTION";
            public const string MdxMissingMemberMode = "MDX_MISSING_MEMBER_MODE";
            public const string MemberUniqueNameByCaptionReturnsSet = "MEM_BY_UN_RETURNS_SET";
            public const string EmptySets = "EMPTY_SETS";
            public const string MergeMembers = "MERGE_MEMBERS";

            public const string KpiUseMeasureUniqueName = "KPI_USE_MEASURE_UNIQUENAME";
            public const string WritebackRequiresOriginalValue = "WRITEBACK_REQ_ORIG_VAL";
            /// <summary>
            /// Hierarchies and Captions may be unique across the server/database, but its not necessarily going to be a database top level connection, so we need to maintain that id in the snode consts and each member. 
            /// </summary>
            public const string HierarchyAndCaptionAsUniqueName = "HIER_AND_CAP_AS_UNIQUE_NAME";
            /// <summary>
            /// [All] member for a level, eg. QlikMDHyper returns one as a prefix of the hierarchy.
            /// </summary>
            public const string AllLevel = "ALL_LEVEL";
            public const string CatalogFoldersLoadOnDemand = "CAT_FOLD_LOAD_ON_DEMAND";
            public const string DatabaseStatus = "DATABASE_STATUS";

            public const string QueryModifier = "QUERY_MODIFIER";
            public const string ExpressionsInSubSelect = "EXPR_IN_SUB_SELECT";
            public const string RelationalCalculationTypes = "REL_CALC_TYPES";
            public const string HasDatabases = "REL_HAS_DATABASES";
            public const string StoredQueries = "STORED_QUERIES";
            public const string TableParameters = "TABLE_PARAMETERS";
        }
        public static class Proxy
        {
            public const string Type = "XL3_PROXY_TO_TYPE";
            public const string Server = "XL3_PROXY_TO_SERVER";
            public const string Database = "XL3_PROXY_TO_DB";
            public const string Cube = "XL3_PROXY_TO_CUBE";
            public const string ServerVersion = "XL3_PROXY_TO_SERVER_VERSION";
            public const string RequiresPassword = "XL3_PROXY_TO_REQUIRES_PASSWORD";
            public const string FromServer = "XL3_PROXY_FROM_SERVER";
            public const string FromDatabase = "XL3_PROXY_FROM_DB";
            public const string FromCube = "XL3_PROXY_FROM_CUBE";
            /// <summary>
            /// If this header is present (and true) the connection was available directly from the proxy rather than undergoing client side authentication. 
            /// </summary>
            public const string AuthenticatedHeader = "XL3_PROXY_AUTHENTICATED_HEADER";
        }

        public static class Qlik
        {
            public static class Column
            {
                public const string Cardinality = "QLIK_CARDINALITY";
                public const string Tags = "QLIK_TAGS";
                public const string CacheKey = "QLIK_COLUMN_KEY";
            }
            public static class Generic
            {
                /// <summary>
                /// Table unique id.
                /// </summary>
                public const string ID = "QLIK_ID";
                /// <summary>
                /// Where the column was originated.
                /// </summary>
                public const string OriginTable = "QLIK_ORIGIN_TABLE";
                /// <summary>
                /// Where the column was originated.
                /// </summary>
                public const string OriginField = "QLIK_ORIGIN_FIELD";
            }
            public static class Hierarchy
            {
                /// <summary>
                /// Table name the hierarchy is derived from.
                /// </summary>
                public const string TableName = "QLIK_HIERARCHY_TABLE";
                /// <summary>
                /// Set if the hierarchy has originated as a Table hierarchy with multiple levels.
                /// </summary>
                public const string TableHierarchyName = "QLIK_HIERARCHY_TABLEHIER";
            }
            public static class Level
            {
                public const string DataType = "QLIK_LEVEL_DATATYPE";
            }
            public static class Measure
            {
                public const string Definition = "QLIK_MEASURE_DEF";
                /// <summary>
                /// "[TableName].[ColumnName]"
                /// </summary>
                public const string TableAndColumnQueryName = "QLIK_TABLE_AND_COLUMN_QUERY_NAME";
            }
            public static class Member
            {
                /// <summary>
                /// Sort out how the cell of the member is created when connecting to providers other than QlikView.
                /// </summary>
                public const string DimCellType = "XL3_QLIK_DIMCELLTYPE";
            }
            public static class TableHierarchy
            {
                /// <summary>
                /// A column referenced in the table hierarchy has come from a different table to the one a member belongs under.
                /// </summary>
                public const string AssociatedTable = "QLIK_ASSOCIATED_TABLE";
            }
        }
        public static class SapBWConnection
        {
            /// <summary>
            /// Provider names rather than property keys. These are compared against the provider in
            /// a connection string.
            /// </summary>
            public const string Provider = "MDrmSap";
            public const string Client = "XL3_CLIENT";
        }

        /// <summary>
        /// Sap Hana specific properties
        /// </summary>
        public static class SapHana
        {
            /// <summary>
            /// Properties belonging to SAPHANA_VARIABLES
            /// </summary>
            public static class Variable
            {
                /// <summary>
                /// Placeholder for Variables or Parameters
                /// </summary>
                public const string Placeholder = "SAPHANA_PLACEHOLDER";
                /// <summary>
                /// Type of Placeholder: "Variable" or "Parameter"
                /// </summary>
                public const string Type = "SAPHANA_VARTYPE";
                public static class Types
                {
                    /// <summary>
                    /// Upper-case type values. Compare against these when reading SAPHANA_VARTYPE.
                    /// </summary>
                    public const string Variable = "VARIABLE";
                    public const string Parameter = "PARAMETER";
                }
            }
        }
        public static class SapHanaConnection
        {
            /// <summary>
            /// Instance number (max length 2 string)
            /// </summary>
            public const string Instance = "XL3_INSTANCE_NUM";
            /// <summary>
            /// "Yes" or "No"
            /// </summary>
            public const string MultiTenant = "XL3_MULTI_TENANT";
            /// <summary>
            /// SAP database name.
            /// </summary>
            public const string Database = "XL3_SAP_DATABASE";
            /// <summary>
            /// Provider name, not a property key.
            /// </summary>
            public const string Provider = "SAPNewDBMDXProvider";
            public const string Encrypt = "XL3_ENCRYPT";
        }
        public static class Server
        {
            /// <summary>
            /// Same key as Properties.Table.Type ("XL3_TYPE"), and Tenant below repeats
            /// Properties.Connection.Tenant.
            /// </summary>
            public const string Type = "XL3_TYPE";
            public const string Name = "XL3_NAME";
            public const string Tenant = "XL3_TENANT";
        }
        public static class Set
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int NameFieldPosition = 3;
            public const string Name = "SET_NAME";
            public const string Caption = "SET_CAPTION";
            public const string Expression = "EXPRESSION";
            /// <summary>
            /// USD for Dimension (used in Tabular).
            /// </summary>
            public const string Dimensions = "DIMENSIONS";
            public const string DisplayFolder = "SET_DISPLAY_FOLDER";
        }
        public static class StoredQuery
        {
            /// <summary>
            /// The ID
            /// </summary>
            public const string Id = "ID";
            /// <summary>
            /// The caption.
            /// </summary>
            public const string Caption = "CAPTION";
            /// <summary>
            /// The enum of the PL_TYPE lower cased
            /// </summary>
            public const string PicklistType = "PL_TYPE";
            /// <summary>
            /// A USD, or ID of the object.
            /// </summary>
            public const string PicklistObject = "PL_OBJ";
            /// <summary>
            /// The caption of the object associated with the PL_OBJ.
            /// </summary>
            public const string PicklistCaption = "PL_CAPTION";

        }
        public static class StoredQueryParameter
        {
            public const string DataType = "DATA_TYPE";
            /// <summary>
            /// Is the parameter optional or required.
            /// </summary>
            public const string Optional = "OPTIONAL";
            public const string Type = "TYPE";
            /// <summary>
            /// The raw form of the parameter (for appending to the URL). Also used for elemental naming (eg. pid.parameter1) passed in the Parameters section.
            /// </summary>
            public const string Name = "NAME";
            public const string Caption = "CAPTION";
        }
        public static class Table
        {
            /// <summary>
            /// The table name as it can be passed back to the provider in resultset requests.
            /// </summary>
            public const string Name = "XL3_TABLE_NAME";
            public const string Caption = "XL3_TABLE_CAPTION";
            /// <summary>
            /// The table query name used to construct results.
            /// </summary>
            public const string QueryNameUndecorated = "XL3_TABLE_QUERY_NAME_UD";
            /// <summary>
            /// The decorated table query name used to construct results.
            /// </summary>
            public const string QueryName = "XL3_TABLE_QUERY_NAME";
            public const string Index = "XL3_TABLE_INDEX";
            public const string Hidden = "XL3_TABLE_HIDDEN";
            public const string KeyColumnName = "XL3_KEY_COLUMN";
            public const string TableContents = "XL3_TABLE_CONTENTS";
            public const string Type = "XL3_TYPE";
            public const string EntityType = "XL3_ENTITY_TYPE";
            public const string Summary = "XL3_TABLE_SUMMARY";
            public const string EntityNamespace = "XL3_ENTITY_NAMESPACE";
            /// <summary>
            /// The type of table - currently the only value supported is Query=1.
            /// </summary>
            public const string ObjectType = "XL3_OBJECT_TYPE";
        }
        public static class TableHierarchy
        {
            public const string Name = "XL3_TABLEHIER_NAME";
            public const string Caption = "XL3_TABLEHIER_CAPTION";
            public const string TableName = "XL3_TABLEHIER_TABLENAME";
            public const string Index = "XL3_TABLEHIER_INDEX";
            public const string TableAndHierarchyName = "XL3_TABLEHIER_TABLEANDHIERNAME";
            public const string DisplayFolder = "XL3_TABLEHIER_DISPLAYFOLDER";
        }
        public static class TableHierarchyLevel
        {
            public const string Name = "XL3_TABLEHIERLVL_NAME";
            public const string Caption = "XL3_TABLEHIERLVL_CAPTION";
            public const string Number = "XL3_TABLEHIERLVL_NUMBER";
            public const string TableName = "XL3_TABLEHIERLVL_TABLENAME";
            public const string HierarchyName = "XL3_TABLEHIERLVL_HIERNAME";
            public const string Column = "XL3_TABLEHIERLVL_COLUMN";
            /// <summary>
            /// The table hierarchy query name used to construct results. undecorated at this level.
            /// </summary>
            public const string LevelQueryName = "XL3_TABLEHIERLVL_LEVEL_QUERY_NAME";
            /// <summary>
            /// The table query name used to construct results. undecorated at this level.
            /// </summary>
            public const string TableAndLevelQueryName = "XL3_TABLEHIERLVL_TABLELEVEL_QUERY_NAME";
            /// <summary>
            /// The decorated table query name used to construct results.
            /// </summary>
            public const string TableHierarchyAndLevelName = "XL3_TABLEHIERLVL_TABLEHIERANDLEVELNAME";
        }
        public static class TableKpiPart
        {
            public const string TableName = "XL3_TABLEKPI_TABLENAME";
            public const string ColumnName = "XL3_TABLEKPI_COLUMNNAME";
            public const string Caption = "XL3_TABLEKPI_CAPTION";
            /// <summary>
            /// Used when editing a kpi - original measure, when trend, status etc.
            /// </summary>
            public const string OriginalMeasureColumnName = "XL3_TABLEKPI_ORIGMEASCOLUMNNAME";
            public const string StatusGraphic = "XL3_TABLEKPI_STATUSIMG";
            public const string Part = "XL3_TABLEKPI_PART";
            /// <summary>
            /// Effectively aliasing of the tbl part.
            /// </summary>
            public const string TableAndColumnQueryName = "XL3_TABLEKPI_TABLEANDCOLUMN_QUERY_NAME";
            public const string TableColumnAndPart = "XL3_TABLEKPI_TABLECOLUMNANDPART";
            public const string Summary = "XL3_TABLEKPI_SUMMARY";
            public const string LongDescription = "XL3_TABLEKPI_LONGDESC";
            public const string DisplayFolder = "XL3_TABLEKPI_DISPLAYFOLDER";
        }
        public static class Variable
        {
            /// <summary>
            /// The FieldPosition of the USD field in the return row set.
            /// </summary>
            public const int UniqueNameFieldPosition = 3;
            public const string Name = "VARIABLE_NAME";
            public const string Description = "DESCRIPTION";
            /// <summary>
            /// A constant the admin can enter which must be present in this metadata member. Defaults to variable's description value.
            /// When on this member, the parent value component (member property).
            /// </summary>
            public const string DescriptionAttribute = "DESC_ATTRIBUTE";
            public const string ValueType = "VALUE_TYPE";
            /// <summary>
            /// In the case of server tables for values, an column name on the metadata member.
            /// </summary>
            public const string ValueAttribute = "VALUE_ATTRIBUTE";
            public const string SelectionType = "SELECTION_TYPE";
            public const string Multiline = "MULTILINE";
            public const string Mandatory = "MANDATORY";
            public const string Order = "ORDER";
            public const string DefaultValue = "DEFAULT_VALUE";
            public const string DefaultIsDynamic = "DEFAULT_DYNAMIC";
            public const string DefaultOperator = "DEFAULT_OPERATOR";
            public const string DataType = "DATA_TYPE";
            public const string DimensionUniqueName = "DIMENSION_UNIQUE_NAME";
            public const string HierarchyUniqueName = "HIERARCHY_UNIQUE_NAME";
            public const string LevelUniqueName = "LEVEL_UNIQUE_NAME";
            public const string TableName = "TABLE_NAME";
            public const string ColumnName = "COLUMN_NAME";
            public const string ValueSelectionType = "VALUE_SELCTIONTYPE";
            public const string ValueQuery = "VALUE_QUERY";
            public const string Caption = "CAPTION";
            public const string RelatedVariable = "RELATED_VARIABLE";
            /// <summary>
            /// The name of the variable that the variable depends on for its selection.
            /// </summary>
            public const string DependsOnVariable = "DEPENDSON_VARIABLE";
        }
        public static class View
        {
            /// <summary>
            /// View rows use the same layout as cube views, with the name at position 3.
            /// </summary>
            public const int NameFieldPosition = 3;
            public const string Catalog = "CATALOG_NAME";
            public const string Cube = "CUBE_NAME";
            public const string Name = "VIEW_NAME";
            public const string Caption = "VIEW_CAPTION";
        }
        public static class XmlMetadata
        {
            public const string Xml = "METADATA";
        }
    }
}
