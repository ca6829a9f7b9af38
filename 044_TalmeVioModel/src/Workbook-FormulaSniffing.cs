/*
 * Pulls the arguments out of worksheet formulas such as DBR, DBRW, SUBNM and TM1RPTVIEW, and
 * snapshots connection credentials so they can be put back later. Each public Evaluate method
 * picks a formula type and hands the cell to TrySniff. TrySniff clears Set, records the cell's
 * sheet, row, column and formulas, and then has the worksheet evaluate the formula with its
 * function name replaced by XL3ArgumentSniffer. On success the method copies the instance's
 * ObjectName, Hierarchies and related properties into its out parameters. ConnUnAndPw copies
 * credentials when it is constructed and writes them back in Dispose.
 */
using System;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.Model
{
    public partial class Workbook
    {

        public abstract partial class ArgumentSnifferInfo
        {
            /// <summary>
            /// Returns the view name from ObjectName when the cell holds a TM1RPTVIEW formula,
            /// otherwise null and false; unique-name conversion is on through the two-argument
            /// TrySniff.
            /// </summary>
            public bool EvaluateTM1RPTVIEW(Range cell, out string view)
            {
                if (TrySniff(cell, FormulaSniffingTypes.TM1RPTVIEW))
                {
                    view = ObjectName;
                    return true;
                }
                else
                {
                    view = null;
                    return false;
                }
            }

            /// <summary>
            /// On success the dimension is the first entry of Hierarchies, so that array needs at
            /// least one element; subset comes from ObjectName, selection from SelectionObject and
            /// alias from Property. On failure all four are null.
            /// </summary>
            public bool EvaluateSUBNM(Range cell, out string dimension, out string subset, out object selection, out string alias)
            {
                if (TrySniff(cell, FormulaSniffingTypes.SUBNM))
                {
                    dimension = Hierarchies[0];
                    subset = ObjectName;
                    selection = SelectionObject;
                    alias = Property;

                    return true;
                }
                else
                {
                    dimension = null;
                    subset = null;
                    selection = null;
                    alias = null;

                    return false;
                }
            }
#region public
            /// <summary>
            /// On success the out parameters take the instance's ConnectionID, Hierarchies and
            /// Members; on failure ConnectionID is -1 and both arrays are null.
            /// </summary>
            public bool EvaluateDBRW(Range cell, bool ConvertToUniqueNames, out int ConnectionID, out string[] Hierarchies, out string[] Members)
            {
                // DBR and DBRW share this entry point; only a formula that starts with "=DBR(",
                // with or without the add-in prefix, is sniffed as DBR, and every other formula,
                // including a non-DBR one, is tried as DBRW and is rejected by the function-name check.
                var sniffing = cell.Formula.Replace("_xll.", "").StartsWith("=DBR(", StringComparison.OrdinalIgnoreCase) ? FormulaSniffingTypes.DBR : FormulaSniffingTypes.DBRW;

                if (TrySniff(cell, sniffing, ConvertToUniqueNames))
                {
                    ConnectionID = this.ConnectionID;
                    Hierarchies = this.Hierarchies;
                    Members = this.Members;

                    return true;
                }
                else
                {
                    ConnectionID = -1;
                    Hierarchies = null;
                    Members = null;

                    return false;
                }
            }


#endregion
            /// <summary>
            /// Sniffs with ConvertToUniqueNames set to true, which SUBNM and TM1RPTVIEW rely on.
            /// </summary>
            private bool TrySniff(Range cell, FormulaSniffingTypes FormulaType)
            {
                return TrySniff(cell, FormulaType, true);
            }

            /// <summary>
            /// Returns false at once for an empty formula, or for one whose function is not the
            /// requested one, and leaves the recorded state untouched in that case. Otherwise it
            /// records where the formula lives, rewrites it and evaluates it; the result is the Set
            /// flag, not the evaluated value.
            /// </summary>
            private bool TrySniff(Range cell, FormulaSniffingTypes FormulaType, bool ConvertToUniqueNames)
            {
                string strFunctionName = string.Empty;
                strFunctionName = GetFunctionName(FormulaType);
                
                string strFunction = cell.Formula;
                if (string.IsNullOrEmpty(strFunction) == true || IsFunction(strFunction, strFunctionName) == false)
                    return false;

                // Set is cleared before evaluation, so the result stays false unless the
                // evaluation below sets it, and a true left over from an earlier cell cannot carry
                // through.
                Set = false;
                this.ConvertToUniqueNames = ConvertToUniqueNames;
                this.FormulaSniffingType = FormulaType;
                CurrentWorksheet = cell.Worksheet.Name;
                CurrentColumn = cell.Column;
                CurrentRow = cell.Row;
                CurrentFormula = strFunction;
                CurrentFormulaLocal = cell.FormulaLocal;

                // Dropping the add-in prefix lets the length of "=" plus the function name mark
                // where the argument list starts. For example "=DBRW(A1,B1)" keeps "(A1,B1)" after
                // Substring(5) and becomes "XL3ArgumentSniffer(A1,B1)", so the worksheet evaluates
                // the same arguments in a call to XL3ArgumentSniffer.
                strFunction = strFunction.Replace("_xll.", "");
                strFunction = "XL3ArgumentSniffer" + strFunction.Substring(("=" + strFunctionName).Length);
                // The evaluated value is discarded; only what the evaluation changes on this
                // instance counts.
                EvaluateArguments(cell.Worksheet, strFunction);

                return Set;
            }

            /// <summary>
            /// Virtual so a subclass can change how the rewritten formula is evaluated; this
            /// version runs BeforeCalculate first and then lets the sheet evaluate the text.
            /// </summary>
            protected virtual object EvaluateArguments(Worksheet sheet, string formula)
            {
                BeforeCalculate();

                return sheet.EvaluateValue(formula);
            }

            /// <summary>
            /// Maps each sniffing type to the function name looked for in the formula; the name's
            /// length also sets how much of the formula TrySniff cuts off. A type without a case
            /// throws.
            /// </summary>
            private static string GetFunctionName(FormulaSniffingTypes FormulaType)
            {
                string strFunctionName;
                switch (FormulaType)
                {
                    case FormulaSniffingTypes.XL3Lookup:
                        strFunctionName = "xl3lookup";
                        break;
                    case FormulaSniffingTypes.XL3LookupLegacy:
                        strFunctionName = "xl3lookuplegacy";
                        break;
                    case FormulaSniffingTypes.XL3LookupRW:
                        strFunctionName = "xl3lookuprw";
                        break;
                    case FormulaSniffingTypes.XL3MemberLookup:
                        strFunctionName = "xl3memberlookup";
                        break;
                    case FormulaSniffingTypes.XL3FlexMember:
                        strFunctionName = "xl3flexmember";
                        break;
                    case FormulaSniffingTypes.XL3Member:
                        strFunctionName = "xl3member";
                        break;
                    case FormulaSniffingTypes.XL3MemberAlias:
                        strFunctionName = "xl3memberalias";
                        break;
                    case FormulaSniffingTypes.XL3ValueRankLookup:
                        strFunctionName = "xl3valueranklookup";
                        break;
                    case FormulaSniffingTypes.XL3SetProperty:
                        strFunctionName = "xl3setproperty";
                        break;
                    case FormulaSniffingTypes.XL3MemberNavigate:
                        strFunctionName = "xl3membernavigate";
                        break;
                    case FormulaSniffingTypes.XL3CubeComment:
                        strFunctionName = "xl3cubecomment";
                        break;
                    case FormulaSniffingTypes.XL3PropertyLookup:
                        strFunctionName = "xl3propertylookup";
                        break;
                    case FormulaSniffingTypes.SUBNM:
                        strFunctionName = "SUBNM";
                        break;
                    case FormulaSniffingTypes.DBR:
                        strFunctionName = "DBR";
                        break;
                    case FormulaSniffingTypes.DBRW:
                        strFunctionName = "DBRW";
                        break;
                    case FormulaSniffingTypes.XL3Link:
                        strFunctionName = "xl3link";
                        break;
                    case FormulaSniffingTypes.TM1RPTVIEW:
                        strFunctionName = "TM1RPTVIEW";
                        break;
                    default:
                        {
                            throw new Exception("Invalid FormulaSniffingTypes");
                        }
                }

                return strFunctionName;
            }
        }

        /// <summary>
        /// Snapshots the user ID and password of each connection that requires a password and each
        /// relational connection that prompts for credentials, keyed by Id. Dispose writes the
        /// snapshot back, so wrapping work in a using block restores credentials changed inside it.
        /// Connections added or flagged after construction are not restored.
        /// </summary>
        private class ConnUnAndPw : IDisposable
        {
            private Workbook _book;
            private Tuple<int, string, string>[] _connUnPw;
            private Tuple<int, string, string>[] _relconnUnPw;

            internal ConnUnAndPw(Workbook book)
            {
                _book = book;

                // ToArray takes the snapshot now, rather than when Dispose enumerates it after the
                // credentials may have changed.
                _connUnPw = _book.Connections.Where(c => c.RequiresPassword.Value).Select(c => Tuple.Create(c.Id, c.UserID, c.Password)).ToArray();
                _relconnUnPw = _book.RelationalConnections.Where(c => c.PromptCredentials).Select(c => Tuple.Create(c.Id, c.PromptedUserID, c.PromptedPassword)).ToArray();
            }

            public void Dispose()
            {
                foreach (Tuple<int, string, string> ConnUnPw in _connUnPw)
                {
                    Connection conn = _book.Connections[ConnUnPw.Item1];
                    conn.UserID = ConnUnPw.Item2;
                    conn.Password = ConnUnPw.Item3;
                }

                foreach (Tuple<int, string, string> RelConnUnPw in _relconnUnPw)
                {
                    RelationalConnection conn = _book.RelationalConnections[RelConnUnPw.Item1];
                    conn.PromptedUserID = RelConnUnPw.Item2;
                    conn.PromptedPassword = RelConnUnPw.Item3;
                }
            }
        }
    }
}
