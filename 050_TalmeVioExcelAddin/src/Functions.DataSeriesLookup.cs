/*
 * Defines an Excel worksheet function that takes a connection number, a member set formula text, a
 * measure name and up to 100 optional dimension and member pairs, and hands all of them to
 * XL3DataSeriesLookup_Impl. Nothing is inspected or checked here. The 200 pair arguments are
 * copied in argument order into one flat object array, so the callee sees dimension and member
 * alternately. Control runs from Excel-DNA into the wrapper and on to the implementation, and the
 * implementation's return value goes back to the cell unchanged. An exception on that path goes
 * first to OnFunctionException, and then FormulaExceptionThrown turns it into the cell's result
 * instead of it being rethrown.
 */
using ExcelDna.Integration;
using System;
using System.Runtime.InteropServices;


// ReSharper disable ParameterHidesMember
// ReSharper disable InconsistentNaming
// ReSharper disable FunctionRecursiveOnAllPaths
// ReSharper disable CommentTypo
// ReSharper disable RedundantStringFormatCall

namespace TalmeVio.Excel.Addin
{
    public static partial class Functions
    {
        /// <summary>
        /// IsExceptionSafe tells Excel-DNA not to wrap the call in its own exception handler, which
        /// is why the body needs its own try/catch. IsMacroType registers the function as a
        /// macro-sheet equivalent, so it may make Excel C API calls that plain worksheet functions
        /// may not. The signature has 3 fixed arguments plus 100 pairs, 203 in all, which is within
        /// Excel's limit of 255 arguments per function. At most 126 pairs would fit, since 3 + 2 ×
        /// 126 = 255. Every pair parameter is typed object and marked Optional, so a formula can
        /// leave out any trailing pairs and still call the function.
        /// </summary>
        [ExcelFunction(Category = "DorriliaXL", IsMacroType = true, IsExceptionSafe = true, Description = "Returns the set of values from a range of given members.")]
        public static object XL3DataSeriesLookup(

            [ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection,
            [ExcelArgument(Name = "Member Set", Description = "An XL3MemberSet formula specifying the set to return")] string memberSet,
            [ExcelArgument(Name = "Measure", Description = "The measure to use")] string measure,
            [ExcelArgument(Name = "Dimension 1 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy1,
            [ExcelArgument(Name = "Member 1 (optional)", Description = "Member uniquename"), Optional] object member1,
            [ExcelArgument(Name = "Dimension 2 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy2,
            [ExcelArgument(Name = "Member 2 (optional)", Description = "Member uniquename"), Optional] object member2,
            [ExcelArgument(Name = "Dimension 3 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy3,
            [ExcelArgument(Name = "Member 3 (optional)", Description = "Member uniquename"), Optional] object member3,
            [ExcelArgument(Name = "Dimension 4 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy4,
            [ExcelArgument(Name = "Member 4 (optional)", Description = "Member uniquename"), Optional] object member4,
            [ExcelArgument(Name = "Dimension 5 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy5,
            [ExcelArgument(Name = "Member 5 (optional)", Description = "Member uniquename"), Optional] object member5,
            [ExcelArgument(Name = "Dimension 6 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy6,
            [ExcelArgument(Name = "Member 6 (optional)", Description = "Member uniquename"), Optional] object member6,
            [ExcelArgument(Name = "Dimension 7 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy7,
            [ExcelArgument(Name = "Member 7 (optional)", Description = "Member uniquename"), Optional] object member7,
            [ExcelArgument(Name = "Dimension 8 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy8,
            [ExcelArgument(Name = "Member 8 (optional)", Description = "Member uniquename"), Optional] object member8,
            [ExcelArgument(Name = "Dimension 9 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy9,
            [ExcelArgument(Name = "Member 9 (optional)", Description = "Member uniquename"), Optional] object member9,
            [ExcelArgument(Name = "Dimension 10 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy10,
            [ExcelArgument(Name = "Member 10 (optional)", Description = "Member uniquename"), Optional] object member10,
            [ExcelArgument(Name = "Dimension 11 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy11,
            [ExcelArgument(Name = "Member 11 (optional)", Description = "Member uniquename"), Optional] object member11,
            [ExcelArgument(Name = "Dimension 12 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy12,
            [ExcelArgument(Name = "Member 12 (optional)", Description = "Member uniquename"), Optional] object member12,
            [ExcelArgument(Name = "Dimension 13 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy13,
            [ExcelArgument(Name = "Member 13 (optional)", Description = "Member uniquename"), Optional] object member13,
            [ExcelArgument(Name = "Dimension 14 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy14,
            [ExcelArgument(Name = "Member 14 (optional)", Description = "Member uniquename"), Optional] object member14,
            [ExcelArgument(Name = "Dimension 15 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy15,
            [ExcelArgument(Name = "Member 15 (optional)", Description = "Member uniquename"), Optional] object member15,
            [ExcelArgument(Name = "Dimension 16 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy16,
            [ExcelArgument(Name = "Member 16 (optional)", Description = "Member uniquename"), Optional] object member16,
            [ExcelArgument(Name = "Dimension 17 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy17,
            [ExcelArgument(Name = "Member 17 (optional)", Description = "Member uniquename"), Optional] object member17,
            [ExcelArgument(Name = "Dimension 18 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy18,
            [ExcelArgument(Name = "Member 18 (optional)", Description = "Member uniquename"), Optional] object member18,
            [ExcelArgument(Name = "Dimension 19 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy19,
            [ExcelArgument(Name = "Member 19 (optional)", Description = "Member uniquename"), Optional] object member19,
            [ExcelArgument(Name = "Dimension 20 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy20,
            [ExcelArgument(Name = "Member 20 (optional)", Description = "Member uniquename"), Optional] object member20,
            [ExcelArgument(Name = "Dimension 21 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy21,
            [ExcelArgument(Name = "Member 21 (optional)", Description = "Member uniquename"), Optional] object member21,
            [ExcelArgument(Name = "Dimension 22 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy22,
            [ExcelArgument(Name = "Member 22 (optional)", Description = "Member uniquename"), Optional] object member22,
            [ExcelArgument(Name = "Dimension 23 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy23,
            [ExcelArgument(Name = "Member 23 (optional)", Description = "Member uniquename"), Optional] object member23,
            [ExcelArgument(Name = "Dimension 24 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy24,
            [ExcelArgument(Name = "Member 24 (optional)", Description = "Member uniquename"), Optional] object member24,
            [ExcelArgument(Name = "Dimension 25 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy25,
            [ExcelArgument(Name = "Member 25 (optional)", Description = "Member uniquename"), Optional] object member25,
            [ExcelArgument(Name = "Dimension 26 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy26,
            [ExcelArgument(Name = "Member 26 (optional)", Description = "Member uniquename"), Optional] object member26,
            [ExcelArgument(Name = "Dimension 27 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy27,
            [ExcelArgument(Name = "Member 27 (optional)", Description = "Member uniquename"), Optional] object member27,
            [ExcelArgument(Name = "Dimension 28 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy28,
            [ExcelArgument(Name = "Member 28 (optional)", Description = "Member uniquename"), Optional] object member28,
            [ExcelArgument(Name = "Dimension 29 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy29,
            [ExcelArgument(Name = "Member 29 (optional)", Description = "Member uniquename"), Optional] object member29,
            [ExcelArgument(Name = "Dimension 30 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy30,
            [ExcelArgument(Name = "Member 30 (optional)", Description = "Member uniquename"), Optional] object member30,
            [ExcelArgument(Name = "Dimension 31 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy31,
            [ExcelArgument(Name = "Member 31 (optional)", Description = "Member uniquename"), Optional] object member31,
            [ExcelArgument(Name = "Dimension 32 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy32,
            [ExcelArgument(Name = "Member 32 (optional)", Description = "Member uniquename"), Optional] object member32,
            [ExcelArgument(Name = "Dimension 33 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy33,
            [ExcelArgument(Name = "Member 33 (optional)", Description = "Member uniquename"), Optional] object member33,
            [ExcelArgument(Name = "Dimension 34 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy34,
            [ExcelArgument(Name = "Member 34 (optional)", Description = "Member uniquename"), Optional] object member34,
            [ExcelArgument(Name = "Dimension 35 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy35,
            [ExcelArgument(Name = "Member 35 (optional)", Description = "Member uniquename"), Optional] object member35,
            [ExcelArgument(Name = "Dimension 36 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy36,
            [ExcelArgument(Name = "Member 36 (optional)", Description = "Member uniquename"), Optional] object member36,
            [ExcelArgument(Name = "Dimension 37 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy37,
            [ExcelArgument(Name = "Member 37 (optional)", Description = "Member uniquename"), Optional] object member37,
            [ExcelArgument(Name = "Dimension 38 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy38,
            [ExcelArgument(Name = "Member 38 (optional)", Description = "Member uniquename"), Optional] object member38,
            [ExcelArgument(Name = "Dimension 39 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy39,
            [ExcelArgument(Name = "Member 39 (optional)", Description = "Member uniquename"), Optional] object member39,
            [ExcelArgument(Name = "Dimension 40 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy40,
            [ExcelArgument(Name = "Member 40 (optional)", Description = "Member uniquename"), Optional] object member40,
            [ExcelArgument(Name = "Dimension 41 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy41,
            [ExcelArgument(Name = "Member 41 (optional)", Description = "Member uniquename"), Optional] object member41,
            [ExcelArgument(Name = "Dimension 42 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy42,
            [ExcelArgument(Name = "Member 42 (optional)", Description = "Member uniquename"), Optional] object member42,
            [ExcelArgument(Name = "Dimension 43 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy43,
            [ExcelArgument(Name = "Member 43 (optional)", Description = "Member uniquename"), Optional] object member43,
            [ExcelArgument(Name = "Dimension 44 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy44,
            [ExcelArgument(Name = "Member 44 (optional)", Description = "Member uniquename"), Optional] object member44,
            [ExcelArgument(Name = "Dimension 45 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy45,
            [ExcelArgument(Name = "Member 45 (optional)", Description = "Member uniquename"), Optional] object member45,
            [ExcelArgument(Name = "Dimension 46 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy46,
            [ExcelArgument(Name = "Member 46 (optional)", Description = "Member uniquename"), Optional] object member46,
            [ExcelArgument(Name = "Dimension 47 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy47,
            [ExcelArgument(Name = "Member 47 (optional)", Description = "Member uniquename"), Optional] object member47,
            [ExcelArgument(Name = "Dimension 48 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy48,
            [ExcelArgument(Name = "Member 48 (optional)", Description = "Member uniquename"), Optional] object member48,
            [ExcelArgument(Name = "Dimension 49 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy49,
            [ExcelArgument(Name = "Member 49 (optional)", Description = "Member uniquename"), Optional] object member49,
            [ExcelArgument(Name = "Dimension 50 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy50,
            [ExcelArgument(Name = "Member 50 (optional)", Description = "Member uniquename"), Optional] object member50,
            [ExcelArgument(Name = "Dimension 51 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy51,
            [ExcelArgument(Name = "Member 51 (optional)", Description = "Member uniquename"), Optional] object member51,
            [ExcelArgument(Name = "Dimension 52 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy52,
            [ExcelArgument(Name = "Member 52 (optional)", Description = "Member uniquename"), Optional] object member52,
            [ExcelArgument(Name = "Dimension 53 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy53,
            [ExcelArgument(Name = "Member 53 (optional)", Description = "Member uniquename"), Optional] object member53,
            [ExcelArgument(Name = "Dimension 54 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy54,
            [ExcelArgument(Name = "Member 54 (optional)", Description = "Member uniquename"), Optional] object member54,
            [ExcelArgument(Name = "Dimension 55 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy55,
            [ExcelArgument(Name = "Member 55 (optional)", Description = "Member uniquename"), Optional] object member55,
            [ExcelArgument(Name = "Dimension 56 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy56,
            [ExcelArgument(Name = "Member 56 (optional)", Description = "Member uniquename"), Optional] object member56,
            [ExcelArgument(Name = "Dimension 57 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy57,
            [ExcelArgument(Name = "Member 57 (optional)", Description = "Member uniquename"), Optional] object member57,
            [ExcelArgument(Name = "Dimension 58 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy58,
            [ExcelArgument(Name = "Member 58 (optional)", Description = "Member uniquename"), Optional] object member58,
            [ExcelArgument(Name = "Dimension 59 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy59,
            [ExcelArgument(Name = "Member 59 (optional)", Description = "Member uniquename"), Optional] object member59,
            [ExcelArgument(Name = "Dimension 60 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy60,
            [ExcelArgument(Name = "Member 60 (optional)", Description = "Member uniquename"), Optional] object member60,
            [ExcelArgument(Name = "Dimension 61 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy61,
            [ExcelArgument(Name = "Member 61 (optional)", Description = "Member uniquename"), Optional] object member61,
            [ExcelArgument(Name = "Dimension 62 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy62,
            [ExcelArgument(Name = "Member 62 (optional)", Description = "Member uniquename"), Optional] object member62,
            [ExcelArgument(Name = "Dimension 63 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy63,
            [ExcelArgument(Name = "Member 63 (optional)", Description = "Member uniquename"), Optional] object member63,
            [ExcelArgument(Name = "Dimension 64 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy64,
            [ExcelArgument(Name = "Member 64 (optional)", Description = "Member uniquename"), Optional] object member64,
            [ExcelArgument(Name = "Dimension 65 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy65,
            [ExcelArgument(Name = "Member 65 (optional)", Description = "Member uniquename"), Optional] object member65,
            [ExcelArgument(Name = "Dimension 66 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy66,
            [ExcelArgument(Name = "Member 66 (optional)", Description = "Member uniquename"), Optional] object member66,
            [ExcelArgument(Name = "Dimension 67 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy67,
            [ExcelArgument(Name = "Member 67 (optional)", Description = "Member uniquename"), Optional] object member67,
            [ExcelArgument(Name = "Dimension 68 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy68,
            [ExcelArgument(Name = "Member 68 (optional)", Description = "Member uniquename"), Optional] object member68,
            [ExcelArgument(Name = "Dimension 69 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy69,
            [ExcelArgument(Name = "Member 69 (optional)", Description = "Member uniquename"), Optional] object member69,
            [ExcelArgument(Name = "Dimension 70 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy70,
            [ExcelArgument(Name = "Member 70 (optional)", Description = "Member uniquename"), Optional] object member70,
            [ExcelArgument(Name = "Dimension 71 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy71,
            [ExcelArgument(Name = "Member 71 (optional)", Description = "Member uniquename"), Optional] object member71,
            [ExcelArgument(Name = "Dimension 72 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy72,
            [ExcelArgument(Name = "Member 72 (optional)", Description = "Member uniquename"), Optional] object member72,
            [ExcelArgument(Name = "Dimension 73 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy73,
            [ExcelArgument(Name = "Member 73 (optional)", Description = "Member uniquename"), Optional] object member73,
            [ExcelArgument(Name = "Dimension 74 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy74,
            [ExcelArgument(Name = "Member 74 (optional)", Description = "Member uniquename"), Optional] object member74,
            [ExcelArgument(Name = "Dimension 75 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy75,
            [ExcelArgument(Name = "Member 75 (optional)", Description = "Member uniquename"), Optional] object member75,
            [ExcelArgument(Name = "Dimension 76 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy76,
            [ExcelArgument(Name = "Member 76 (optional)", Description = "Member uniquename"), Optional] object member76,
            [ExcelArgument(Name = "Dimension 77 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy77,
            [ExcelArgument(Name = "Member 77 (optional)", Description = "Member uniquename"), Optional] object member77,
            [ExcelArgument(Name = "Dimension 78 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy78,
            [ExcelArgument(Name = "Member 78 (optional)", Description = "Member uniquename"), Optional] object member78,
            [ExcelArgument(Name = "Dimension 79 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy79,
            [ExcelArgument(Name = "Member 79 (optional)", Description = "Member uniquename"), Optional] object member79,
            [ExcelArgument(Name = "Dimension 80 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy80,
            [ExcelArgument(Name = "Member 80 (optional)", Description = "Member uniquename"), Optional] object member80,
            [ExcelArgument(Name = "Dimension 81 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy81,
            [ExcelArgument(Name = "Member 81 (optional)", Description = "Member uniquename"), Optional] object member81,
            [ExcelArgument(Name = "Dimension 82 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy82,
            [ExcelArgument(Name = "Member 82 (optional)", Description = "Member uniquename"), Optional] object member82,
            [ExcelArgument(Name = "Dimension 83 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy83,
            [ExcelArgument(Name = "Member 83 (optional)", Description = "Member uniquename"), Optional] object member83,
            [ExcelArgument(Name = "Dimension 84 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy84,
            [ExcelArgument(Name = "Member 84 (optional)", Description = "Member uniquename"), Optional] object member84,
            [ExcelArgument(Name = "Dimension 85 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy85,
            [ExcelArgument(Name = "Member 85 (optional)", Description = "Member uniquename"), Optional] object member85,
            [ExcelArgument(Name = "Dimension 86 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy86,
            [ExcelArgument(Name = "Member 86 (optional)", Description = "Member uniquename"), Optional] object member86,
            [ExcelArgument(Name = "Dimension 87 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy87,
            [ExcelArgument(Name = "Member 87 (optional)", Description = "Member uniquename"), Optional] object member87,
            [ExcelArgument(Name = "Dimension 88 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy88,
            [ExcelArgument(Name = "Member 88 (optional)", Description = "Member uniquename"), Optional] object member88,
            [ExcelArgument(Name = "Dimension 89 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy89,
            [ExcelArgument(Name = "Member 89 (optional)", Description = "Member uniquename"), Optional] object member89,
            [ExcelArgument(Name = "Dimension 90 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy90,
            [ExcelArgument(Name = "Member 90 (optional)", Description = "Member uniquename"), Optional] object member90,
            [ExcelArgument(Name = "Dimension 91 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy91,
            [ExcelArgument(Name = "Member 91 (optional)", Description = "Member uniquename"), Optional] object member91,
            [ExcelArgument(Name = "Dimension 92 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy92,
            [ExcelArgument(Name = "Member 92 (optional)", Description = "Member uniquename"), Optional] object member92,
            [ExcelArgument(Name = "Dimension 93 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy93,
            [ExcelArgument(Name = "Member 93 (optional)", Description = "Member uniquename"), Optional] object member93,
            [ExcelArgument(Name = "Dimension 94 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy94,
            [ExcelArgument(Name = "Member 94 (optional)", Description = "Member uniquename"), Optional] object member94,
            [ExcelArgument(Name = "Dimension 95 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy95,
            [ExcelArgument(Name = "Member 95 (optional)", Description = "Member uniquename"), Optional] object member95,
            [ExcelArgument(Name = "Dimension 96 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy96,
            [ExcelArgument(Name = "Member 96 (optional)", Description = "Member uniquename"), Optional] object member96,
            [ExcelArgument(Name = "Dimension 97 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy97,
            [ExcelArgument(Name = "Member 97 (optional)", Description = "Member uniquename"), Optional] object member97,
            [ExcelArgument(Name = "Dimension 98 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy98,
            [ExcelArgument(Name = "Member 98 (optional)", Description = "Member uniquename"), Optional] object member98,
            [ExcelArgument(Name = "Dimension 99 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy99,
            [ExcelArgument(Name = "Member 99 (optional)", Description = "Member uniquename"), Optional] object member99,
            [ExcelArgument(Name = "Dimension 100 (optional)", Description = "Dimension uniquename"), Optional] object hierarchy100,
            [ExcelArgument(Name = "Member 100 (optional)", Description = "Member uniquename"), Optional] object member100
                )
        {
            // The try covers the whole delegation. Any exception raised inside the implementation
            // therefore lands in the single catch below, and none reaches Excel-DNA, which adds no
            // handler of its own for this function.
            try
            {
                // The array always has 200 slots, whether or not the caller filled any pairs, so
                // its length never says how many pairs were given. Pair k sits at index 2(k − 1)
                // for the dimension and 2k − 1 for the member. For example, pair 1 is at 0 and 1,
                // pair 3 is at 4 and 5, and pair 100 is at 198 and 199. Omitted arguments still
                // take their slots, so the callee has to tell supplied values from missing ones by
                // their contents. To add a pair, add both parameters above and insert them here at
                // the end in the same dimension-then-member order. Any other placement shifts the
                // index of every later pair.
                return XL3DataSeriesLookup_Impl(connection, memberSet, measure, new object[] { hierarchy1, member1, hierarchy2, member2, hierarchy3, member3, hierarchy4, member4, hierarchy5, member5, hierarchy6, member6, hierarchy7, member7, hierarchy8, member8, hierarchy9, member9, hierarchy10, member10, hierarchy11, member11, hierarchy12, member12, hierarchy13, member13, hierarchy14, member14, hierarchy15, member15, hierarchy16, member16, hierarchy17, member17, hierarchy18, member18, hierarchy19, member19, hierarchy20, member20, hierarchy21, member21, hierarchy22, member22, hierarchy23, member23, hierarchy24, member24, hierarchy25, member25, hierarchy26, member26, hierarchy27, member27, hierarchy28, member28, hierarchy29, member29, hierarchy30, member30, hierarchy31, member31, hierarchy32, member32, hierarchy33, member33, hierarchy34, member34, hierarchy35, member35, hierarchy36, member36, hierarchy37, member37, hierarchy38, member38, hierarchy39, member39, hierarchy40, member40, hierarchy41, member41, hierarchy42, member42, hierarchy43, member43, hierarchy44, member44, hierarchy45, member45, hierarchy46, member46, hierarchy47, member47, hierarchy48, member48, hierarchy49, member49, hierarchy50, member50, hierarchy51, member51, hierarchy52, member52, hierarchy53, member53, hierarchy54, member54, hierarchy55, member55, hierarchy56, member56, hierarchy57, member57, hierarchy58, member58, hierarchy59, member59, hierarchy60, member60, hierarchy61, member61, hierarchy62, member62, hierarchy63, member63, hierarchy64, member64, hierarchy65, member65, hierarchy66, member66, hierarchy67, member67, hierarchy68, member68, hierarchy69, member69, hierarchy70, member70, hierarchy71, member71, hierarchy72, member72, hierarchy73, member73, hierarchy74, member74, hierarchy75, member75, hierarchy76, member76, hierarchy77, member77, hierarchy78, member78, hierarchy79, member79, hierarchy80, member80, hierarchy81, member81, hierarchy82, member82, hierarchy83, member83, hierarchy84, member84, hierarchy85, member85, hierarchy86, member86, hierarchy87, member87, hierarchy88, member88, hierarchy89, member89, hierarchy90, member90, hierarchy91, member91, hierarchy92, member92, hierarchy93, member93, hierarchy94, member94, hierarchy95, member95, hierarchy96, member96, hierarchy97, member97, hierarchy98, member98, hierarchy99, member99, hierarchy100, member100 });
            }
            catch (Exception e)
            {
                // OnFunctionException gets the exception before the return value is built. Keeping
                // this call first means it has already run even if FormulaExceptionThrown itself
                // throws. Swapping the two lines would lose that guarantee.
                OnFunctionException(e);
                // Whatever FormulaExceptionThrown returns for the exception becomes the cell's
                // value, so a failed lookup still ends in a returned value rather than an escaping
                // exception. With IsExceptionSafe set, this return is the only point where a
                // failure is turned into something Excel can show.
                return FormulaExceptionThrown(e);
            }
        }
    }
}
