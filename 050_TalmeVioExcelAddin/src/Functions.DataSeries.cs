/*
 * Exposes one worksheet function through Excel-DNA that takes a connection number, a time
 * hierarchy name, a period member, a period count and a measure, plus up to 100 optional dimension
 * and member pairs. The pairs are packed into one flat array, and the work is handed to
 * XL3DataSeries_Impl, defined elsewhere in the partial Functions class. Any exception from that
 * call is caught here, passed to OnFunctionException, and then turned into the function's return
 * value by FormulaExceptionThrown, so an error surfaces in the cell instead of escaping to Excel.
 * The System.Runtime.InteropServices import is needed for the Optional attribute, which lets a
 * worksheet caller leave any pair blank.
 */
using System;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        /// <summary>
        /// IsExceptionSafe = true tells Excel-DNA not to add its own exception wrapper, so the
        /// try/catch in the body is the only thing that stops an exception from reaching Excel.
        /// IsMacroType = true registers the function with macro-sheet permissions. The signature
        /// has 5 fixed parameters plus 100 pairs, which is 205 parameters in total. Excel caps a
        /// worksheet function at 255 arguments, so at most 25 more pairs could be added. Optional
        /// object parameters that the caller omits arrive as Excel-DNA's missing-value marker
        /// rather than as null.
        /// </summary>
        [ExcelFunction(Description = "Returns the set of values from a range of given time members", Category = "DorriliaXL", IsExceptionSafe = true, IsMacroType = true)]
        public static object XL3DataSeries(
            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Hierarchy", Description = "Name of the time hierarchy to use")] string timeHierarchy,
            [ExcelArgument(Name = "Period Member", Description = "The time member to use")] object periodMember,
            [ExcelArgument(Name = "Period Count", Description = "The number of periods to return")] int periodCount,
            [ExcelArgument(Name = "Measure", Description = "The measure to use")] string measure,
            [Optional]
            [ExcelArgument(Name = "Dimension 1 (optional)", Description = "Dimension uniquename")] object hierarchy1, [Optional][ExcelArgument(Name = "Member 1 (optional)", Description = "Member uniquename")] object member1,
            [Optional][ExcelArgument(Name = "Dimension 2 (optional)", Description = "Dimension uniquename")] object hierarchy2, [Optional][ExcelArgument(Name = "Member 2 (optional)", Description = "Member uniquename")] object member2,
            [Optional][ExcelArgument(Name = "Dimension 3 (optional)", Description = "Dimension uniquename")] object hierarchy3, [Optional][ExcelArgument(Name = "Member 3 (optional)", Description = "Member uniquename")] object member3,
            [Optional][ExcelArgument(Name = "Dimension 4 (optional)", Description = "Dimension uniquename")] object hierarchy4, [Optional][ExcelArgument(Name = "Member 4 (optional)", Description = "Member uniquename")] object member4,
            [Optional][ExcelArgument(Name = "Dimension 5 (optional)", Description = "Dimension uniquename")] object hierarchy5, [Optional][ExcelArgument(Name = "Member 5 (optional)", Description = "Member uniquename")] object member5,
            [Optional][ExcelArgument(Name = "Dimension 6 (optional)", Description = "Dimension uniquename")] object hierarchy6, [Optional][ExcelArgument(Name = "Member 6 (optional)", Description = "Member uniquename")] object member6,
            [Optional][ExcelArgument(Name = "Dimension 7 (optional)", Description = "Dimension uniquename")] object hierarchy7, [Optional][ExcelArgument(Name = "Member 7 (optional)", Description = "Member uniquename")] object member7,
            [Optional][ExcelArgument(Name = "Dimension 8 (optional)", Description = "Dimension uniquename")] object hierarchy8, [Optional][ExcelArgument(Name = "Member 8 (optional)", Description = "Member uniquename")] object member8,
            [Optional][ExcelArgument(Name = "Dimension 9 (optional)", Description = "Dimension uniquename")] object hierarchy9, [Optional][ExcelArgument(Name = "Member 9 (optional)", Description = "Member uniquename")] object member9,
            [Optional][ExcelArgument(Name = "Dimension 10 (optional)", Description = "Dimension uniquename")] object hierarchy10, [Optional][ExcelArgument(Name = "Member 10 (optional)", Description = "Member uniquename")] object member10,
            [Optional][ExcelArgument(Name = "Dimension 11 (optional)", Description = "Dimension uniquename")] object hierarchy11, [Optional][ExcelArgument(Name = "Member 11 (optional)", Description = "Member uniquename")] object member11,
            [Optional][ExcelArgument(Name = "Dimension 12 (optional)", Description = "Dimension uniquename")] object hierarchy12, [Optional][ExcelArgument(Name = "Member 12 (optional)", Description = "Member uniquename")] object member12,
            [Optional][ExcelArgument(Name = "Dimension 13 (optional)", Description = "Dimension uniquename")] object hierarchy13, [Optional][ExcelArgument(Name = "Member 13 (optional)", Description = "Member uniquename")] object member13,
            [Optional][ExcelArgument(Name = "Dimension 14 (optional)", Description = "Dimension uniquename")] object hierarchy14, [Optional][ExcelArgument(Name = "Member 14 (optional)", Description = "Member uniquename")] object member14,
            [Optional][ExcelArgument(Name = "Dimension 15 (optional)", Description = "Dimension uniquename")] object hierarchy15, [Optional][ExcelArgument(Name = "Member 15 (optional)", Description = "Member uniquename")] object member15,
            [Optional][ExcelArgument(Name = "Dimension 16 (optional)", Description = "Dimension uniquename")] object hierarchy16, [Optional][ExcelArgument(Name = "Member 16 (optional)", Description = "Member uniquename")] object member16,
            [Optional][ExcelArgument(Name = "Dimension 17 (optional)", Description = "Dimension uniquename")] object hierarchy17, [Optional][ExcelArgument(Name = "Member 17 (optional)", Description = "Member uniquename")] object member17,
            [Optional][ExcelArgument(Name = "Dimension 18 (optional)", Description = "Dimension uniquename")] object hierarchy18, [Optional][ExcelArgument(Name = "Member 18 (optional)", Description = "Member uniquename")] object member18,
            [Optional][ExcelArgument(Name = "Dimension 19 (optional)", Description = "Dimension uniquename")] object hierarchy19, [Optional][ExcelArgument(Name = "Member 19 (optional)", Description = "Member uniquename")] object member19,
            [Optional][ExcelArgument(Name = "Dimension 20 (optional)", Description = "Dimension uniquename")] object hierarchy20, [Optional][ExcelArgument(Name = "Member 20 (optional)", Description = "Member uniquename")] object member20,
            [Optional][ExcelArgument(Name = "Dimension 21 (optional)", Description = "Dimension uniquename")] object hierarchy21, [Optional][ExcelArgument(Name = "Member 21 (optional)", Description = "Member uniquename")] object member21,
            [Optional][ExcelArgument(Name = "Dimension 22 (optional)", Description = "Dimension uniquename")] object hierarchy22, [Optional][ExcelArgument(Name = "Member 22 (optional)", Description = "Member uniquename")] object member22,
            [Optional][ExcelArgument(Name = "Dimension 23 (optional)", Description = "Dimension uniquename")] object hierarchy23, [Optional][ExcelArgument(Name = "Member 23 (optional)", Description = "Member uniquename")] object member23,
            [Optional][ExcelArgument(Name = "Dimension 24 (optional)", Description = "Dimension uniquename")] object hierarchy24, [Optional][ExcelArgument(Name = "Member 24 (optional)", Description = "Member uniquename")] object member24,
            [Optional][ExcelArgument(Name = "Dimension 25 (optional)", Description = "Dimension uniquename")] object hierarchy25, [Optional][ExcelArgument(Name = "Member 25 (optional)", Description = "Member uniquename")] object member25,
            [Optional][ExcelArgument(Name = "Dimension 26 (optional)", Description = "Dimension uniquename")] object hierarchy26, [Optional][ExcelArgument(Name = "Member 26 (optional)", Description = "Member uniquename")] object member26,
            [Optional][ExcelArgument(Name = "Dimension 27 (optional)", Description = "Dimension uniquename")] object hierarchy27, [Optional][ExcelArgument(Name = "Member 27 (optional)", Description = "Member uniquename")] object member27,
            [Optional][ExcelArgument(Name = "Dimension 28 (optional)", Description = "Dimension uniquename")] object hierarchy28, [Optional][ExcelArgument(Name = "Member 28 (optional)", Description = "Member uniquename")] object member28,
            [Optional][ExcelArgument(Name = "Dimension 29 (optional)", Description = "Dimension uniquename")] object hierarchy29, [Optional][ExcelArgument(Name = "Member 29 (optional)", Description = "Member uniquename")] object member29,
            [Optional][ExcelArgument(Name = "Dimension 30 (optional)", Description = "Dimension uniquename")] object hierarchy30, [Optional][ExcelArgument(Name = "Member 30 (optional)", Description = "Member uniquename")] object member30,
            [Optional][ExcelArgument(Name = "Dimension 31 (optional)", Description = "Dimension uniquename")] object hierarchy31, [Optional][ExcelArgument(Name = "Member 31 (optional)", Description = "Member uniquename")] object member31,
            [Optional][ExcelArgument(Name = "Dimension 32 (optional)", Description = "Dimension uniquename")] object hierarchy32, [Optional][ExcelArgument(Name = "Member 32 (optional)", Description = "Member uniquename")] object member32,
            [Optional][ExcelArgument(Name = "Dimension 33 (optional)", Description = "Dimension uniquename")] object hierarchy33, [Optional][ExcelArgument(Name = "Member 33 (optional)", Description = "Member uniquename")] object member33,
            [Optional][ExcelArgument(Name = "Dimension 34 (optional)", Description = "Dimension uniquename")] object hierarchy34, [Optional][ExcelArgument(Name = "Member 34 (optional)", Description = "Member uniquename")] object member34,
            [Optional][ExcelArgument(Name = "Dimension 35 (optional)", Description = "Dimension uniquename")] object hierarchy35, [Optional][ExcelArgument(Name = "Member 35 (optional)", Description = "Member uniquename")] object member35,
            [Optional][ExcelArgument(Name = "Dimension 36 (optional)", Description = "Dimension uniquename")] object hierarchy36, [Optional][ExcelArgument(Name = "Member 36 (optional)", Description = "Member uniquename")] object member36,
            [Optional][ExcelArgument(Name = "Dimension 37 (optional)", Description = "Dimension uniquename")] object hierarchy37, [Optional][ExcelArgument(Name = "Member 37 (optional)", Description = "Member uniquename")] object member37,
            [Optional][ExcelArgument(Name = "Dimension 38 (optional)", Description = "Dimension uniquename")] object hierarchy38, [Optional][ExcelArgument(Name = "Member 38 (optional)", Description = "Member uniquename")] object member38,
            [Optional][ExcelArgument(Name = "Dimension 39 (optional)", Description = "Dimension uniquename")] object hierarchy39, [Optional][ExcelArgument(Name = "Member 39 (optional)", Description = "Member uniquename")] object member39,
            [Optional][ExcelArgument(Name = "Dimension 40 (optional)", Description = "Dimension uniquename")] object hierarchy40, [Optional][ExcelArgument(Name = "Member 40 (optional)", Description = "Member uniquename")] object member40,
            [Optional][ExcelArgument(Name = "Dimension 41 (optional)", Description = "Dimension uniquename")] object hierarchy41, [Optional][ExcelArgument(Name = "Member 41 (optional)", Description = "Member uniquename")] object member41,
            [Optional][ExcelArgument(Name = "Dimension 42 (optional)", Description = "Dimension uniquename")] object hierarchy42, [Optional][ExcelArgument(Name = "Member 42 (optional)", Description = "Member uniquename")] object member42,
            [Optional][ExcelArgument(Name = "Dimension 43 (optional)", Description = "Dimension uniquename")] object hierarchy43, [Optional][ExcelArgument(Name = "Member 43 (optional)", Description = "Member uniquename")] object member43,
            [Optional][ExcelArgument(Name = "Dimension 44 (optional)", Description = "Dimension uniquename")] object hierarchy44, [Optional][ExcelArgument(Name = "Member 44 (optional)", Description = "Member uniquename")] object member44,
            [Optional][ExcelArgument(Name = "Dimension 45 (optional)", Description = "Dimension uniquename")] object hierarchy45, [Optional][ExcelArgument(Name = "Member 45 (optional)", Description = "Member uniquename")] object member45,
            [Optional][ExcelArgument(Name = "Dimension 46 (optional)", Description = "Dimension uniquename")] object hierarchy46, [Optional][ExcelArgument(Name = "Member 46 (optional)", Description = "Member uniquename")] object member46,
            [Optional][ExcelArgument(Name = "Dimension 47 (optional)", Description = "Dimension uniquename")] object hierarchy47, [Optional][ExcelArgument(Name = "Member 47 (optional)", Description = "Member uniquename")] object member47,
            [Optional][ExcelArgument(Name = "Dimension 48 (optional)", Description = "Dimension uniquename")] object hierarchy48, [Optional][ExcelArgument(Name = "Member 48 (optional)", Description = "Member uniquename")] object member48,
            [Optional][ExcelArgument(Name = "Dimension 49 (optional)", Description = "Dimension uniquename")] object hierarchy49, [Optional][ExcelArgument(Name = "Member 49 (optional)", Description = "Member uniquename")] object member49,
            [Optional][ExcelArgument(Name = "Dimension 50 (optional)", Description = "Dimension uniquename")] object hierarchy50, [Optional][ExcelArgument(Name = "Member 50 (optional)", Description = "Member uniquename")] object member50,
            [Optional][ExcelArgument(Name = "Dimension 51 (optional)", Description = "Dimension uniquename")] object hierarchy51, [Optional][ExcelArgument(Name = "Member 51 (optional)", Description = "Member uniquename")] object member51,
            [Optional][ExcelArgument(Name = "Dimension 52 (optional)", Description = "Dimension uniquename")] object hierarchy52, [Optional][ExcelArgument(Name = "Member 52 (optional)", Description = "Member uniquename")] object member52,
            [Optional][ExcelArgument(Name = "Dimension 53 (optional)", Description = "Dimension uniquename")] object hierarchy53, [Optional][ExcelArgument(Name = "Member 53 (optional)", Description = "Member uniquename")] object member53,
            [Optional][ExcelArgument(Name = "Dimension 54 (optional)", Description = "Dimension uniquename")] object hierarchy54, [Optional][ExcelArgument(Name = "Member 54 (optional)", Description = "Member uniquename")] object member54,
            [Optional][ExcelArgument(Name = "Dimension 55 (optional)", Description = "Dimension uniquename")] object hierarchy55, [Optional][ExcelArgument(Name = "Member 55 (optional)", Description = "Member uniquename")] object member55,
            [Optional][ExcelArgument(Name = "Dimension 56 (optional)", Description = "Dimension uniquename")] object hierarchy56, [Optional][ExcelArgument(Name = "Member 56 (optional)", Description = "Member uniquename")] object member56,
            [Optional][ExcelArgument(Name = "Dimension 57 (optional)", Description = "Dimension uniquename")] object hierarchy57, [Optional][ExcelArgument(Name = "Member 57 (optional)", Description = "Member uniquename")] object member57,
            [Optional][ExcelArgument(Name = "Dimension 58 (optional)", Description = "Dimension uniquename")] object hierarchy58, [Optional][ExcelArgument(Name = "Member 58 (optional)", Description = "Member uniquename")] object member58,
            [Optional][ExcelArgument(Name = "Dimension 59 (optional)", Description = "Dimension uniquename")] object hierarchy59, [Optional][ExcelArgument(Name = "Member 59 (optional)", Description = "Member uniquename")] object member59,
            [Optional][ExcelArgument(Name = "Dimension 60 (optional)", Description = "Dimension uniquename")] object hierarchy60, [Optional][ExcelArgument(Name = "Member 60 (optional)", Description = "Member uniquename")] object member60,
            [Optional][ExcelArgument(Name = "Dimension 61 (optional)", Description = "Dimension uniquename")] object hierarchy61, [Optional][ExcelArgument(Name = "Member 61 (optional)", Description = "Member uniquename")] object member61,
            [Optional][ExcelArgument(Name = "Dimension 62 (optional)", Description = "Dimension uniquename")] object hierarchy62, [Optional][ExcelArgument(Name = "Member 62 (optional)", Description = "Member uniquename")] object member62,
            [Optional][ExcelArgument(Name = "Dimension 63 (optional)", Description = "Dimension uniquename")] object hierarchy63, [Optional][ExcelArgument(Name = "Member 63 (optional)", Description = "Member uniquename")] object member63,
            [Optional][ExcelArgument(Name = "Dimension 64 (optional)", Description = "Dimension uniquename")] object hierarchy64, [Optional][ExcelArgument(Name = "Member 64 (optional)", Description = "Member uniquename")] object member64,
            [Optional][ExcelArgument(Name = "Dimension 65 (optional)", Description = "Dimension uniquename")] object hierarchy65, [Optional][ExcelArgument(Name = "Member 65 (optional)", Description = "Member uniquename")] object member65,
            [Optional][ExcelArgument(Name = "Dimension 66 (optional)", Description = "Dimension uniquename")] object hierarchy66, [Optional][ExcelArgument(Name = "Member 66 (optional)", Description = "Member uniquename")] object member66,
            [Optional][ExcelArgument(Name = "Dimension 67 (optional)", Description = "Dimension uniquename")] object hierarchy67, [Optional][ExcelArgument(Name = "Member 67 (optional)", Description = "Member uniquename")] object member67,
            [Optional][ExcelArgument(Name = "Dimension 68 (optional)", Description = "Dimension uniquename")] object hierarchy68, [Optional][ExcelArgument(Name = "Member 68 (optional)", Description = "Member uniquename")] object member68,
            [Optional][ExcelArgument(Name = "Dimension 69 (optional)", Description = "Dimension uniquename")] object hierarchy69, [Optional][ExcelArgument(Name = "Member 69 (optional)", Description = "Member uniquename")] object member69,
            [Optional][ExcelArgument(Name = "Dimension 70 (optional)", Description = "Dimension uniquename")] object hierarchy70, [Optional][ExcelArgument(Name = "Member 70 (optional)", Description = "Member uniquename")] object member70,
            [Optional][ExcelArgument(Name = "Dimension 71 (optional)", Description = "Dimension uniquename")] object hierarchy71, [Optional][ExcelArgument(Name = "Member 71 (optional)", Description = "Member uniquename")] object member71,
            [Optional][ExcelArgument(Name = "Dimension 72 (optional)", Description = "Dimension uniquename")] object hierarchy72, [Optional][ExcelArgument(Name = "Member 72 (optional)", Description = "Member uniquename")] object member72,
            [Optional][ExcelArgument(Name = "Dimension 73 (optional)", Description = "Dimension uniquename")] object hierarchy73, [Optional][ExcelArgument(Name = "Member 73 (optional)", Description = "Member uniquename")] object member73,
            [Optional][ExcelArgument(Name = "Dimension 74 (optional)", Description = "Dimension uniquename")] object hierarchy74, [Optional][ExcelArgument(Name = "Member 74 (optional)", Description = "Member uniquename")] object member74,
            [Optional][ExcelArgument(Name = "Dimension 75 (optional)", Description = "Dimension uniquename")] object hierarchy75, [Optional][ExcelArgument(Name = "Member 75 (optional)", Description = "Member uniquename")] object member75,
            [Optional][ExcelArgument(Name = "Dimension 76 (optional)", Description = "Dimension uniquename")] object hierarchy76, [Optional][ExcelArgument(Name = "Member 76 (optional)", Description = "Member uniquename")] object member76,
            [Optional][ExcelArgument(Name = "Dimension 77 (optional)", Description = "Dimension uniquename")] object hierarchy77, [Optional][ExcelArgument(Name = "Member 77 (optional)", Description = "Member uniquename")] object member77,
            [Optional][ExcelArgument(Name = "Dimension 78 (optional)", Description = "Dimension uniquename")] object hierarchy78, [Optional][ExcelArgument(Name = "Member 78 (optional)", Description = "Member uniquename")] object member78,
            [Optional][ExcelArgument(Name = "Dimension 79 (optional)", Description = "Dimension uniquename")] object hierarchy79, [Optional][ExcelArgument(Name = "Member 79 (optional)", Description = "Member uniquename")] object member79,
            [Optional][ExcelArgument(Name = "Dimension 80 (optional)", Description = "Dimension uniquename")] object hierarchy80, [Optional][ExcelArgument(Name = "Member 80 (optional)", Description = "Member uniquename")] object member80,
            [Optional][ExcelArgument(Name = "Dimension 81 (optional)", Description = "Dimension uniquename")] object hierarchy81, [Optional][ExcelArgument(Name = "Member 81 (optional)", Description = "Member uniquename")] object member81,
            [Optional][ExcelArgument(Name = "Dimension 82 (optional)", Description = "Dimension uniquename")] object hierarchy82, [Optional][ExcelArgument(Name = "Member 82 (optional)", Description = "Member uniquename")] object member82,
            [Optional][ExcelArgument(Name = "Dimension 83 (optional)", Description = "Dimension uniquename")] object hierarchy83, [Optional][ExcelArgument(Name = "Member 83 (optional)", Description = "Member uniquename")] object member83,
            [Optional][ExcelArgument(Name = "Dimension 84 (optional)", Description = "Dimension uniquename")] object hierarchy84, [Optional][ExcelArgument(Name = "Member 84 (optional)", Description = "Member uniquename")] object member84,
            [Optional][ExcelArgument(Name = "Dimension 85 (optional)", Description = "Dimension uniquename")] object hierarchy85, [Optional][ExcelArgument(Name = "Member 85 (optional)", Description = "Member uniquename")] object member85,
            [Optional][ExcelArgument(Name = "Dimension 86 (optional)", Description = "Dimension uniquename")] object hierarchy86, [Optional][ExcelArgument(Name = "Member 86 (optional)", Description = "Member uniquename")] object member86,
            [Optional][ExcelArgument(Name = "Dimension 87 (optional)", Description = "Dimension uniquename")] object hierarchy87, [Optional][ExcelArgument(Name = "Member 87 (optional)", Description = "Member uniquename")] object member87,
            [Optional][ExcelArgument(Name = "Dimension 88 (optional)", Description = "Dimension uniquename")] object hierarchy88, [Optional][ExcelArgument(Name = "Member 88 (optional)", Description = "Member uniquename")] object member88,
            [Optional][ExcelArgument(Name = "Dimension 89 (optional)", Description = "Dimension uniquename")] object hierarchy89, [Optional][ExcelArgument(Name = "Member 89 (optional)", Description = "Member uniquename")] object member89,
            [Optional][ExcelArgument(Name = "Dimension 90 (optional)", Description = "Dimension uniquename")] object hierarchy90, [Optional][ExcelArgument(Name = "Member 90 (optional)", Description = "Member uniquename")] object member90,
            [Optional][ExcelArgument(Name = "Dimension 91 (optional)", Description = "Dimension uniquename")] object hierarchy91, [Optional][ExcelArgument(Name = "Member 91 (optional)", Description = "Member uniquename")] object member91,
            [Optional][ExcelArgument(Name = "Dimension 92 (optional)", Description = "Dimension uniquename")] object hierarchy92, [Optional][ExcelArgument(Name = "Member 92 (optional)", Description = "Member uniquename")] object member92,
            [Optional][ExcelArgument(Name = "Dimension 93 (optional)", Description = "Dimension uniquename")] object hierarchy93, [Optional][ExcelArgument(Name = "Member 93 (optional)", Description = "Member uniquename")] object member93,
            [Optional][ExcelArgument(Name = "Dimension 94 (optional)", Description = "Dimension uniquename")] object hierarchy94, [Optional][ExcelArgument(Name = "Member 94 (optional)", Description = "Member uniquename")] object member94,
            [Optional][ExcelArgument(Name = "Dimension 95 (optional)", Description = "Dimension uniquename")] object hierarchy95, [Optional][ExcelArgument(Name = "Member 95 (optional)", Description = "Member uniquename")] object member95,
            [Optional][ExcelArgument(Name = "Dimension 96 (optional)", Description = "Dimension uniquename")] object hierarchy96, [Optional][ExcelArgument(Name = "Member 96 (optional)", Description = "Member uniquename")] object member96,
            [Optional][ExcelArgument(Name = "Dimension 97 (optional)", Description = "Dimension uniquename")] object hierarchy97, [Optional][ExcelArgument(Name = "Member 97 (optional)", Description = "Member uniquename")] object member97,
            [Optional][ExcelArgument(Name = "Dimension 98 (optional)", Description = "Dimension uniquename")] object hierarchy98, [Optional][ExcelArgument(Name = "Member 98 (optional)", Description = "Member uniquename")] object member98,
            [Optional][ExcelArgument(Name = "Dimension 99 (optional)", Description = "Dimension uniquename")] object hierarchy99, [Optional][ExcelArgument(Name = "Member 99 (optional)", Description = "Member uniquename")] object member99,
            [Optional][ExcelArgument(Name = "Dimension 100 (optional)", Description = "Dimension uniquename")] object hierarchy100, [Optional][ExcelArgument(Name = "Member 100 (optional)", Description = "Member uniquename")] object member100)
        {
            // The whole delegation sits inside this block because IsExceptionSafe disables
            // Excel-DNA's own handling. If this block were removed, a failure in the
            // implementation or in building the argument array would propagate out of the add-in
            // into Excel.
            try
            {
                // Pairs are flattened in alternating order: hierarchy N is at index 2(N-1) and
                // member N is at index 2(N-1)+1. For example, hierarchy3 lands at index 4 and
                // member3 at index 5, while hierarchy100 and member100 land at 198 and 199. The
                // array always holds 200 elements, however many pairs the caller fills in, so
                // omitted pairs stay in place as missing markers and the slot positions never
                // shift. If a pair is added or reordered in the signature, this list must change
                // in step, or hierarchies and members will pair up wrongly.
                return XL3DataSeries_Impl(connection, timeHierarchy, periodMember, periodCount, measure, new object[] {
                    hierarchy1, member1, hierarchy2, member2, hierarchy3, member3, hierarchy4, member4, hierarchy5, member5, hierarchy6, member6, hierarchy7, member7, hierarchy8, member8, hierarchy9, member9, hierarchy10, member10,
                    hierarchy11, member11, hierarchy12, member12, hierarchy13, member13, hierarchy14, member14, hierarchy15, member15, hierarchy16, member16, hierarchy17, member17, hierarchy18, member18, hierarchy19, member19, hierarchy20, member20,
                    hierarchy21, member21, hierarchy22, member22, hierarchy23, member23, hierarchy24, member24, hierarchy25, member25, hierarchy26, member26, hierarchy27, member27, hierarchy28, member28, hierarchy29, member29, hierarchy30, member30,
                    hierarchy31, member31, hierarchy32, member32, hierarchy33, member33, hierarchy34, member34, hierarchy35, member35, hierarchy36, member36, hierarchy37, member37, hierarchy38, member38, hierarchy39, member39, hierarchy40, member40,
                    hierarchy41, member41, hierarchy42, member42, hierarchy43, member43, hierarchy44, member44, hierarchy45, member45, hierarchy46, member46, hierarchy47, member47, hierarchy48, member48, hierarchy49, member49, hierarchy50, member50,
                    hierarchy51, member51, hierarchy52, member52, hierarchy53, member53, hierarchy54, member54, hierarchy55, member55, hierarchy56, member56, hierarchy57, member57, hierarchy58, member58, hierarchy59, member59, hierarchy60, member60,
                    hierarchy61, member61, hierarchy62, member62, hierarchy63, member63, hierarchy64, member64, hierarchy65, member65, hierarchy66, member66, hierarchy67, member67, hierarchy68, member68, hierarchy69, member69, hierarchy70, member70,
                    hierarchy71, member71, hierarchy72, member72, hierarchy73, member73, hierarchy74, member74, hierarchy75, member75, hierarchy76, member76, hierarchy77, member77, hierarchy78, member78, hierarchy79, member79, hierarchy80, member80,
                    hierarchy81, member81, hierarchy82, member82, hierarchy83, member83, hierarchy84, member84, hierarchy85, member85, hierarchy86, member86, hierarchy87, member87, hierarchy88, member88, hierarchy89, member89, hierarchy90, member90,
                    hierarchy91, member91, hierarchy92, member92, hierarchy93, member93, hierarchy94, member94, hierarchy95, member95, hierarchy96, member96, hierarchy97, member97, hierarchy98, member98, hierarchy99, member99,
                    hierarchy100, member100 });
            }
            catch (Exception ex)
            {
                // The exception is handed to OnFunctionException first, before any result is built
                // from it. This happens for every exception type, because the catch clause takes
                // the base Exception.
                OnFunctionException(ex);
                // The value returned by FormulaExceptionThrown becomes the function's result in
                // place of a data series, so the cell shows that value rather than an Excel-DNA
                // error.
                return FormulaExceptionThrown(ex);
            }
        }
    }
}
