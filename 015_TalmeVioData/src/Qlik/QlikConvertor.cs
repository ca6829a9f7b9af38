/*
 * Turns report variables into Qlik engine value expressions, maps comparison operators onto Qlik
 * "other" limit modes, and links measure expressions to measure unique names through the data
 * accessor's metadata rows. Typed values are written as culture-invariant text, so numbers always
 * use '.' as the decimal point, whatever the machine's locale. Booleans become function calls and
 * dates become MakeDate calls. The two measure helpers work in opposite directions: one starts
 * from an expression and the other starts from a unique name.
 */
using System;
using System.Linq;
using static TalmeVio.IVariableExtensions;
using System.Globalization;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Qlik
{
    public static class QlikConvertor
    {
        /// <summary>
        /// Checks the typed variable kinds first; string variables are then checked by their
        /// underlying value, so a string variable holding a double is emitted as a number rather
        /// than as text. Any other variable type yields null.
        /// </summary>
        public static global::Qlik.Engine.ValueExpr VariableToValueExpr(IVariable variable)
        {
            if(variable is IVariable<double>)
                return ToValueExpr(((IVariable<double>)variable).Value);
            if(variable is IVariable<int>)
                return ToValueExpr(((IVariable<int>)variable).Value);
            if(variable is IVariable<bool>)
                return ToValueExpr(((IVariable<bool>)variable).Value);
            if (variable is IVariable<DateTime>)
                return ToValueExpr(((IVariable<DateTime>)variable).Value);
            if (variable is IVariable<string>)
            {
                object uv = variable.UnderlyingValue;
                if (uv is double)
                    return ToValueExpr((double)uv);
                if (uv is int)
                    return ToValueExpr((int)uv);
                if (uv is bool)
                    return ToValueExpr((bool)uv);
                if (uv is DateTime)
                    return ToValueExpr((DateTime)uv);
                // Plain text goes out unchanged and is converted implicitly from string to
                // ValueExpr.
                return ((IVariable<string>)variable).Value;
            }

            return null;
        }

        private static global::Qlik.Engine.ValueExpr ToValueExpr(double dbl)
        {
            // Invariant culture keeps a value such as 1.5 as "1.5" rather than "1,5".
            return dbl.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static global::Qlik.Engine.ValueExpr ToValueExpr(int i)
        {
            return i.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static global::Qlik.Engine.ValueExpr ToValueExpr(bool bln)
        {
            // Gives "True()" or "False()", written as a Qlik function call.
            return bln.ToString(CultureInfo.InvariantCulture) + "()";
        }

        private static global::Qlik.Engine.ValueExpr ToValueExpr(DateTime dt)
        {
            // Keeps only year, month and day, so the time of day is dropped; month and day are not
            // zero-padded, so month 3 is written as "3".
            return "MakeDate(" +
                dt.Year.ToString(CultureInfo.InvariantCulture) + "," +
                dt.Month.ToString(CultureInfo.InvariantCulture) + "," +
                dt.Day.ToString(CultureInfo.InvariantCulture) + ")";
        }

        internal static global::Qlik.Engine.OtherLimitMode Convert(IVariable<ComparisonOperators> value)
        {
            switch (value.Value)
            {
                case ComparisonOperators.GreaterThan:
                    return global::Qlik.Engine.OtherLimitMode.OTHER_GT_LIMIT;
                case ComparisonOperators.GreaterThanOrEqualTo:
                    return global::Qlik.Engine.OtherLimitMode.OTHER_GE_LIMIT;
                case ComparisonOperators.LessThanOrEqualTo:
                    return global::Qlik.Engine.OtherLimitMode.OTHER_LE_LIMIT;
                case ComparisonOperators.LessThan:
                    return global::Qlik.Engine.OtherLimitMode.OTHER_LT_LIMIT;
                default:
                    // Any other operator falls back to the same mode as GreaterThanOrEqualTo.
                    return global::Qlik.Engine.OtherLimitMode.OTHER_GE_LIMIT;
            }
        }

        /// <summary>
        /// Flattens the measure columns of every table, then finds a column whose query name
        /// matches the expression, falling back to one whose measure definition matches. The
        /// measure whose query name equals that column's query name supplies the result. Matching
        /// uses string equality, so it is case-sensitive. On either miss the out value is null and
        /// the method returns false.
        /// </summary>
        public static bool TryGetMeasureForExpression(Data.Access.IDataAccessor accessor, Connection conn, string expression, out string measureUniqueName) {

            // We need to get hold of the qlik measure. Column name is in two places, one for regular expressions (XL3_TABLE_AND_COLUMN_QUERY_NAME), other for calculated (QLIK_MEASURE_DEF)
            var cols = accessor.GetTables(conn, false).SelectMany(tbl => accessor.GetTableMeasures(conn, tbl["XL3_TABLE_NAME"], false), (tbl, col) => col).ToArray();
            var measCol = cols.FirstOrDefault(c => c["XL3_TABLE_AND_COLUMN_QUERY_NAME"] == expression) /*Handles normal expressions*/
                            ?? cols.FirstOrDefault(c => c["QLIK_MEASURE_DEF"] == expression);/*Handles session expressions*/
            if (measCol == null)
            {
                measureUniqueName = null;
                return false;
            }

            var meas = accessor.GetMeasures(conn).FirstOrDefault(m => m["QLIK_TABLE_AND_COLUMN_QUERY_NAME"] == measCol["XL3_TABLE_AND_COLUMN_QUERY_NAME"]);
            if (meas == null)
            {
                measureUniqueName = null;
                return false;
            }

            measureUniqueName = meas["MEASURE_UNIQUE_NAME"];
            return true;
        }

        public static string GetExpressionForMeasure(Data.Access.IDataAccessor accessor, Connection conn, string measureUniqueName) {
            var measureProps = accessor.GetMeasureProps(conn, measureUniqueName);
            string id;
            // A present, non-null QLIK_ID selects the table-and-column query name; otherwise the
            // measure definition text is returned.
            if(measureProps.TryGetValue("QLIK_ID", out id) && id != null)
                return measureProps["QLIK_TABLE_AND_COLUMN_QUERY_NAME"];

            return measureProps["QLIK_MEASURE_DEF"];
        }
    }
}
