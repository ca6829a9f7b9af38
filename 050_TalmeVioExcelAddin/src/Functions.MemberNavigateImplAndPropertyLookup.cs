/*
 * Two Excel worksheet functions that look up the workbook of the calling cell, check that the
 * chosen connection exists there, and then ask that workbook's query engine for a result. One
 * returns the caption of a member reached by navigating from a given member. The other returns a
 * property value of a member. Both follow the same order: GetCallerInfo, then GetWorkbook on the
 * caller's file name, then the connection check, and only then the engine call, which also
 * receives the caller built from formula, sheet and reference.
 */
using System;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        /// <summary>
        /// Navigates from item along navigateType, with an optional offset, and returns the caption
        /// of the member reached, or an error string.
        /// </summary>
        private static object XL3MemberNavigate_Impl(int connection, string hierarchy, object objitem, string navigateType, object offset, params object[] hiermems)
        {
            ExcelReference caller;
            string caller_fname;
            string caller_sheet;
            string caller_formula;
            // The caller's file name picks the workbook, and its formula, sheet and reference are
            // handed to the query engine as the caller.
            GetCallerInfo(out caller, out caller_fname, out caller_sheet, out caller_formula);

            Workbook wbk = GetWorkbook(caller_fname);
            if (wbk == null)
            {
                return HandleBookIsUnknown(caller_fname, caller_sheet, caller.ColumnFirst, caller.RowFirst);
            }

            // A null entry for this connection index means no query is attempted, and the cell
            // shows "#con!".
            if (wbk.Connections[connection] == null)
            {
                return "#con!";
            }

            string item = GetStringParameter(objitem);
            // Offset is optional, so it travels as a nullable int.
            int? offst = GetOptionalIntParameter(offset);
            string[] hierarchies;
            string[] members;
            // Splits the trailing hierarchy/member arguments into hierarchies and members that
            // restrict the navigation.
            GetSlicerTuple(out hierarchies, out members, hiermems);
            try
            {
                MemberInfo memberNav = wbk.QueryEngine.GetMemberNavigate(GetCaller(caller_formula, caller_sheet, caller), connection, hierarchy, item, navigateType, offst, hierarchies, members);
                string caption = memberNav.Caption;
                // A null or empty caption is shown the same way as an OLAP failure, as "#mem!".
                if (string.IsNullOrEmpty(caption))
                {
                    return "#mem!";
                }

                return caption;
            }
            catch (OlapException ex)
            {
                // Only OlapException is caught here, and it is reported before "#mem!" is
                // returned.
                OnFunctionException(ex);
                return "#mem!";
            }
        }


        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Return property value for the supplied member")]
        public static object XL3PropertyLookup([ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
                                                [ExcelArgument(Name = "Hierarchy", Description = "Hierarchy uniquename")] string hierarchy,
                                                [ExcelArgument(Name = "Member", Description = "Member uniquename")] object member,
                                                [ExcelArgument(Name = "Property", Description = "Property to return")] string property,
                                                [ExcelArgument(Name = "Convert Type", Description = "Convert Type"), Optional] object convertType)
        {
            // Unlike the navigate function, the caller lookup also sits inside the try.
            try
            {
                ExcelReference caller;
                string caller_fname;
                string caller_sheet;
                string caller_formula;
                GetCallerInfo(out caller, out caller_fname, out caller_sheet, out caller_formula);

                Workbook wbk = GetWorkbook(caller_fname);
                if (wbk == null)
                {
                    return HandleBookIsUnknown(caller_fname, caller_sheet, caller.ColumnFirst, caller.RowFirst);
                }

                if (wbk.Connections[connection] == null)
                {
                    return "#con!";
                }

                string mem = GetStringParameter(member);

                return wbk.QueryEngine.GetMemberProp(GetCaller(caller_formula, caller_sheet, caller), connection, hierarchy, mem, property);
            }
            catch (MetadataException ex)
            {
                // Metadata errors become the cell result without being reported through
                // OnFunctionException.
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                // Any other exception is reported first and then turned into the cell result.
                OnFunctionException(ex);

                return FormulaExceptionThrown(ex);
            }
        }
    }
}
