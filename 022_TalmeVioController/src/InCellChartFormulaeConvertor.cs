/*
 * Rewrites in-cell chart formulas from one argument layout to another by renaming the function and
 * reordering its arguments. Each public converter takes the function name from the formula text
 * with GetFunctionName and splits the arguments with a SpreadsheetCommon built for the given
 * culture. It then picks an IFormulaConvertor, from GetXL3Convertor for XL3 and TGK names or from
 * a local switch for the CMicro, Micro and BulletGraph names in ConvertFormula. The convertor
 * supplies the output name, a fixed slot count and a per-position index taken from
 * InCellChartFormulaArgumentMapper. Arguments are placed slot by slot, trailing empty slots are
 * trimmed, and the result is rejoined as an '=' formula; unknown functions come back unchanged.
 */
using System;
using System.Linq;
using System.Globalization;
using TalmeVio.Model;
using InCellChartFormulaArgumentMapper = TalmeVio.Model.InCellChartFormulaArgumentMapper;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Holds no state: each call builds its own SpreadsheetCommon and convertor instance, so
    /// nothing carries over between calls.
    /// </summary>
    public static class InCellChartFormulaeConvertor
    {

        /// <summary>
        /// Reads the formula in XL3 argument order and writes source argument i into output slot
        /// GetMCArgIndex(i). For example, if the mapper sent 0→0, 1→2 and 2→1, arguments a,b,c
        /// would come out as a,c,b. The function name written is the convertor's XL3FunctionName.
        /// </summary>
        public static string ConvertFormulaXL3ToMC(string Formula, CultureInfo culture)
        {
            SpreadsheetCommon spreadsheetCommon = new SpreadsheetCommon(culture);
            string functionName = GetFunctionName(Formula);
            string[] formulaArguments = spreadsheetCommon.ParseFormulaArguments(Formula, functionName);

            var convertor = GetXL3Convertor(functionName);
            // With no convertor the formula is not a chart function this class knows, so it is
            // returned exactly as given rather than rebuilt.
            if(convertor == null)
                return Formula;

            // The array is sized by the convertor's fixed count, not by how many arguments the
            // formula had, so every mapped slot exists even when the source is short.
            string[] newArguments = new string[convertor.ArgumentCount];
            for (int i = 0; i < convertor.ArgumentCount; i++)
            {
                int MCArgIndex = convertor.GetMCArgIndex(i);

                // Only source positions that were actually parsed are copied. Their target slots
                // stay null otherwise, and the trim below drops them if they fall at the end.
                if (i < formulaArguments.Length)
                {
                    newArguments[MCArgIndex] = formulaArguments[i];
                }
            }

            //Truncate to the last non null - but only nulls at the end of the array. Otherwise some of the functions in MC get upset if there is a null arg. The nulls in the middle of the array are left so that the args are in the correct positions
            for (int rv = 0; rv < newArguments.Length; rv++)
            {
                // Walks from the last slot backwards, and the first non-null slot fixes the new
                // length. Example: a, null, c, null, null stops at index 2 and keeps a, null, c,
                // which joins as "a,,c". If every slot is null the loop never breaks and the
                // full-length array is kept.
                int i = newArguments.Length - rv - 1;

                if (newArguments[i] != null)
                {
                    string[] args = new string[i + 1];
                    System.Array.Copy(newArguments, args, i + 1);
                    newArguments = args;
                    break;
                }
            }

            // The formula is rebuilt from scratch, so any add-in prefix stripped by
            // GetFunctionName does not appear in the result.
            return "=" + convertor.XL3FunctionName + "(" + StringExtensions.Join(newArguments, ",") + ")";
        }


        /// <summary>
        /// Applies the mapper table from the opposite side to ConvertFormulaXL3ToMC: output slot i
        /// is filled from source position GetMCArgIndex(i). With 0→0, 1→2, 2→1 and source a,b,c the
        /// output is again a,c,b because that mapping is its own inverse, but in general the two
        /// methods reorder differently.
        /// </summary>
        public static string ConvertFormulaMCToXL3(string Formula, CultureInfo culture)
        {
            SpreadsheetCommon spreadsheetCommon = new SpreadsheetCommon(culture);
            string functionName = GetFunctionName(Formula);
            string[] formulaArguments = spreadsheetCommon.ParseFormulaArguments(Formula, functionName);

            var convertor = GetXL3Convertor(functionName);
            if (convertor == null)
                return Formula;

            string[] newArguments = new string[convertor.ArgumentCount];
            for (int i = 0; i < convertor.ArgumentCount; i++)
            {
                int MCArgIndex = convertor.GetMCArgIndex(i);

                // Mapped positions past the end of the parsed arguments leave their output slot
                // null.
                if (MCArgIndex < formulaArguments.Length)
                {
                    newArguments[i] = formulaArguments[MCArgIndex];
                }
            }

            // Same trailing-null trim as in ConvertFormulaXL3ToMC. Nulls in the middle stay so
            // that later arguments keep their positions.
            for (int rv = 0; rv < newArguments.Length; rv++)
            {
                int i = newArguments.Length - rv - 1;

                if (newArguments[i] != null)
                {
                    string[] args = new string[i + 1];
                    System.Array.Copy(newArguments, args, i + 1);
                    newArguments = args;
                    break;
                }
            }

            return "=" + convertor.XL3FunctionName + "(" + StringExtensions.Join(newArguments, ",") + ")";
        }

        /// <summary>
        /// Matches case-insensitively by lowering the name first. Returns null for anything
        /// unknown, which every caller treats as "leave the formula alone".
        /// </summary>
        private static IFormulaConvertor GetXL3Convertor(string functionname)
        {
            switch (functionname.ToLowerInvariant())
            {
                case "xl3sparkline":
                    return new XL3SparkLine();

                case "xl3sparklinem" :
                    return new XL3SparkLineM();                   

                case "xl3sparkpie" :
                    return new XL3SparkPie();

                // These ten names share the no-mapping table. They receive the name exactly as
                // written in the formula, so its casing is kept in the output, while every other
                // case writes a fixed name.
                case "xl3sparkbox":
                case "tgksparkbox" :
                case "xl3sparklolliplot" :
                case "tgksparklolliplot" :
                case "xl3sparkdotplot" :
                case "tgksparkdotplot" :
                case "xl3sparkhorizon" :
                case "tgksparkhorizon" :
                case "xl3sparkheatmap":
                case "xl3sparkcompare":
                    return new XL3SparkNoMapping(functionname);

                case "xl3sparkcolumns" :
                    return new XL3SparkColumns();

                case "xl3sparkcolumnsm" :
                    return new XL3SparkColumnsM();                    

                case "xl3sparkbar" :
                    return new XL3SparkBar();                   

                case "xl3sparkbarm" :
                    return new XL3SparkBarM();                    

                case "xl3sparkwinlose" :
                    return new XL3SparkWinLose();

                case "xl3sparkwinlosem" :
                    return new XL3SparkWinLoseM();

                case "xl3sparkbullet" :
                    return new XL3SparkBullet();                    

                case "xl3sparkicon" :
                    return new XL3SparkIcon();

                case "tgksparkline" :
                    return new TGKSparkLine();

                case "tgksparklinem":
                    return new TGKSparkLineM();

                case "tgksparkpie" :
                    return new TGKSparkPie();

                case "tgksparkcolumns" :
                    return new TGKSparkColumns();

                case "tgksparkcolumnsm" :
                    return new TGKSparkColumnsM();                    

                case "tgksparkbar" :
                    return new TGKSparkBar();

                case "tgksparkbarm" :
                    return new TGKSparkBarM();

                case "tgksparkwinlose" :
                    return new TGKSparkWinLose();

                case "tgksparkwinlosem" :
                    return new TGKSparkWinLoseM();

                case "tgksparkbullet" :
                    return new TGKSparkBullet();

                case "tgksparkicon" :
                    return new TGKSparkIcon();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Strips a workbook-qualified add-in prefix, so "='MicroCharts.xla'!CMicroLine(A1:A9)"
        /// becomes "=CMicroLine(A1:A9)". It then returns the text between the first '=' and the
        /// next '(', here "CMicroLine". The four add-in names are matched ignoring case. The
        /// formula must contain an '=' followed later by '(' for the Substring call to work.
        /// </summary>
        private static string GetFunctionName(string Formula)
        {
            string functionName = Formula;
            if (functionName.IndexOf("MicroCharts.xla'!", 0, StringComparison.InvariantCultureIgnoreCase) > -1 ||
                functionName.IndexOf("MicroCharts.xla!", 0, StringComparison.InvariantCultureIgnoreCase) > -1 ||
                functionName.IndexOf("MicroChartsRibbon.xlam'!", 0, StringComparison.InvariantCultureIgnoreCase) > -1 ||
                functionName.IndexOf("MicroChartsRibbon.xlam!", 0, StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                functionName = "=" + functionName.Substring(functionName.IndexOf('!') + 1);
            }

            int equalsloc = functionName.IndexOf('=');
            // The search for '(' starts at the '=' so that a bracket earlier in the text is not
            // picked up.
            int bracketloc = functionName.IndexOf('(', equalsloc);
            functionName = functionName.Substring(equalsloc + 1, bracketloc - equalsloc - 1);
            return functionName;
        }

        /// <summary>
        /// Converts formulas that use CMicro, Micro, BulletGraph or CMicroPie names to the matching
        /// XL3 function, reading arguments by the same index rule as ConvertFormulaMCToXL3. XL3 and
        /// TGK names are not in this switch, so they fall to the default and are returned as is.
        /// </summary>
        public static string ConvertFormula(string Formula, CultureInfo culture)
        {
            SpreadsheetCommon spreadsheetCommon = new SpreadsheetCommon(culture);
            string functionName = GetFunctionName(Formula);
            string[] formulaArguments = spreadsheetCommon.ParseFormulaArguments(Formula, functionName);

            IFormulaConvertor convertor=null;

            // C-prefixed names map to the plain XL3 convertors and unprefixed Micro names map to
            // the M variants, so "microbar" gives XL3SparkBarM.
            switch (functionName.ToLowerInvariant())
            {
                case "cmicroline":
                    convertor = new XL3SparkLine();
                    break;

                case "microline":
                    convertor = new XL3SparkLineM();
                    break;

                case "cmicrocolumns":
                    convertor = new XL3SparkColumns();
                    break;

                case "microcolumns":
                    convertor = new XL3SparkColumnsM();
                    break;

                case "cmicrobar":
                    convertor = new XL3SparkBar();
                    break;

                case "microbar":
                    convertor = new XL3SparkBarM();
                    break;

                case "cmicrowinlose":
                    convertor = new XL3SparkWinLose();
                    break;

                case "microwinlose":
                    convertor = new XL3SparkWinLoseM();
                    break;

                case "bulletgraph":
                    convertor = new XL3SparkBullet();
                    break;

                case "cmicroicon":
                    convertor = new XL3SparkIcon();
                    break;

                case "cmicropie":
                    convertor = new XL3SparkPie();
                    break;


                default:
                    // Returning here skips the rebuild, so the code below never runs with a null
                    // convertor.
                    return Formula;
            }

            // From here the steps match ConvertFormulaMCToXL3 exactly.
            string[] newArguments = new string[convertor.ArgumentCount];
            for (int i = 0; i < convertor.ArgumentCount; i++)
            {
                int MCArgIndex = convertor.GetMCArgIndex(i);

                if (MCArgIndex < formulaArguments.Length)
                {
                    newArguments[i] = formulaArguments[MCArgIndex];
                }
            }

            for (int rv = 0; rv < newArguments.Length; rv++)
            {
                int i = newArguments.Length - rv - 1;

                if (newArguments[i] != null)
                {
                    string[] args = new string[i + 1];
                    System.Array.Copy(newArguments, args, i + 1);
                    newArguments = args;
                    break;
                }
            }

            return "=" + convertor.XL3FunctionName + "(" + StringExtensions.Join(newArguments, ",") + ")";
        }

        #region Function Convertor Classes

        /// <summary>
        /// Each convertor class is a fixed triple of output name, slot count and mapper table.
        /// XL3SparkLine is the only one with 31 slots; all the others use 30.
        /// </summary>
        private class XL3SparkLine : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkLine"; } }
            public int ArgumentCount { get { return 31; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkLine.XL3ToMC(xl3index);
            }
        }

        private class XL3SparkLineM : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkLineM"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkLineM.XL3ToMC(xl3index);
            }
        }
        
        private class XL3SparkColumns : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkColumns"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkColumns.XL3ToMC(xl3index);
            }
        }

        private class XL3SparkPie : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkPie"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkPie.XL3ToMC(xl3index);
            }
        }

        /// <summary>
        /// Keeps whatever name GetXL3Convertor passes in, so this one class serves every function
        /// that shares the XL3SparkNoMapping table.
        /// </summary>
        private class XL3SparkNoMapping : IFormulaConvertor
        {
            public XL3SparkNoMapping(string strFunction)
            {
                this.XL3FunctionName = strFunction;
            }
            public string XL3FunctionName { get; private set; }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkNoMapping.XL3ToMC(xl3index);
            }
        }

        private class XL3SparkColumnsM : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkColumnsM"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkColumnsM.XL3ToMC(xl3index);
            }
        }
        
        private class XL3SparkBar : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkBar"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkBar.XL3ToMC(xl3index);
            }
        }
        private class XL3SparkBarM : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkBarM"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkBarM.XL3ToMC(xl3index);
            }
        }
        
        private class XL3SparkWinLose : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkWinLose"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkWinLose.XL3ToMC(xl3index);
            }
        }
        private class XL3SparkWinLoseM : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkWinLoseM"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkWinLoseM.XL3ToMC(xl3index);
            }
        }

        private class XL3SparkBullet : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkBullet"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkBullet.XL3ToMC(xl3index);
            }
        }

        private class XL3SparkIcon : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "XL3SparkIcon"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkIcon.XL3ToMC(xl3index);
            }
        }

        //TGK Function Arguments are currently the same as XL3 Function Arguments in terms of order & number of arguments ( hench TGK... function can reuse XL3 Class Mapping )
        private class TGKSparkLine : IFormulaConvertor
        {
            /// <summary>
            /// Uses the XL3SparkLine table with 30 slots, so only positions 0 to 29 are looked up
            /// for this name.
            /// </summary>
            public string XL3FunctionName { get { return "TGKSparkLine"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkLine.XL3ToMC(xl3index);
            }
        }

        private class TGKSparkLineM : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkLineM"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkLineM.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkColumns : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkColumns"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkColumns.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkPie : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkPie"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkPie.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkColumnsM : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkColumnsM"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkColumnsM.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkBar : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkBar"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkBar.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkBarM : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkBarM"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkBarM.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkWinLose : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkWinLose"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkWinLose.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkWinLoseM : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkWinLoseM"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkWinLoseM.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkBullet : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkBullet"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkBullet.XL3ToMC(xl3index);
            }
        }
        private class TGKSparkIcon : IFormulaConvertor
        {
            public string XL3FunctionName { get { return "TGKSparkIcon"; } }
            public int ArgumentCount { get { return 30; } }
            public int GetMCArgIndex(int xl3index)
            {
                return InCellChartFormulaArgumentMapper.XL3SparkIcon.XL3ToMC(xl3index);
            }
        }

        /// <summary>
        /// Contract for every convertor. In ConvertFormulaXL3ToMC the value from GetMCArgIndex
        /// indexes an array of ArgumentCount entries directly, so there it must lie between 0 and
        /// ArgumentCount minus 1 for each position below ArgumentCount.
        /// </summary>
        private interface IFormulaConvertor
        {
            string XL3FunctionName { get; }
            int ArgumentCount { get; }
            int GetMCArgIndex(int xl3index);
        }

        #endregion

    }
}
