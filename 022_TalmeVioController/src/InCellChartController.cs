/*
 * Builds the tab-separated parameter strings for micro charts, and rebuilds a micro chart member's
 * parameter variables from a worksheet. Each Get…Parameters method starts from a built-in string
 * and may replace it with another literal picked by a string key, so a key it does not handle,
 * including null, gets that built-in string. GetDefaultParameters reuses some of these getters
 * with a null key and splits the result on tabs into one array entry per parameter. The
 * UpdateVariables overloads share no state: the embedded-object overload finds the object's
 * worksheet and hands the rest to the worksheet overload.
 */
using System;
using TalmeVio.Model;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Controller
{
    /// <summary>
    /// The controller for an in cell chart.
    /// </summary>
    public class InCellChartController
    {
        #region Update Variables
        /// <summary>
        /// Update the parameter variables of the micro chart member based on the embedded object.
        /// </summary>
        /// <param name="embed">The embedded object</param>
        /// <param name="mcm">The micro chart member to update</param>
        public static void UpdateVariables(IEmbeddedObject embed, MicroChartMember mcm)
        {
            // The embedded object supplies only the worksheet of its location; every reference is
            // then resolved against that whole worksheet.
            UpdateVariables(embed.Location.Worksheet, mcm);
        }

        /// <summary>
        /// Update the parameter variables of the micro chart member based on the worksheet.
        /// </summary>
        /// <param name="sheet">The worksheet containing the chart</param>
        /// <param name="mcm">The micro chart member to update</param>
        public static void UpdateVariables(Worksheet sheet, MicroChartMember mcm)
        {
            // Clearing first rebuilds the list from scratch, so calling this again after
            // Parameters changes does not leave entries from the previous call behind.
            mcm.ParameterVariables.Clear();
            // Variables are added in the same order as Parameters, so ParameterVariables[i] always
            // belongs to Parameters[i].
            foreach (string reference in mcm.Parameters)
            {
                //range, so we can process the attribute members
                Range range = sheet.EvaluateRange(reference);
                // A reference that does not evaluate to a range still adds a null entry, which
                // keeps the two lists aligned. For example, Parameters of ["A1:A5", "bad"] would
                // give [variable for A1:A5, null], if "bad" does not evaluate to a range.
                StringRangeVariable srv = range == null ? null : new StringRangeVariable(range);
                mcm.ParameterVariables.Add(srv);
            }
        }

        #endregion
        #region Sparkline parameters

        /// <summary>
        /// Returns seven tab-separated fields, of which only the first changes with the key and the
        /// second is always empty. Keys "1", "2" and "3" give a first field of "0", "1" and "2".
        /// Key "0", null and any other key give "3".
        /// </summary>
        public static string GetCompareChartParameters(string strChartDefault)
        {
            //sample parameter format
            switch (strChartDefault)
            {
                // This text is identical to the default branch, so removing this case would not
                // change the result for "0".
                case "0":
                    return "3\t"
                        + "\t"
                        + "10\t"
                        + "394853\t"
                        + "3525732\t"
                        + "394853\t"
                        + "473163";

                case "1":
                    return "0\t"
                        + "\t"
                        + "10\t"
                        + "394853\t"
                        + "3525732\t"
                        + "394853\t"
                        + "473163";

                case "2":
                    return "1\t"
                        + "\t"
                        + "10\t"
                        + "394853\t"
                        + "3525732\t"
                        + "394853\t"
                        + "473163";

                case "3":
                    return "2\t"
                        + "\t"
                        + "10\t"
                        + "394853\t"
                        + "3525732\t"
                        + "394853\t"
                        + "473163";
                // Null and unknown keys end up here as well as in case "0".
                default: return "3\t"
                        + "\t"
                        + "10\t"
                        + "394853\t"
                        + "3525732\t"
                        + "394853\t"
                        + "473163";
            }

        }


        /// <summary>
        /// Returns four fields. The first is a quoted name, and its double quotes are part of the
        /// value. Key "1" changes only the second and third fields, while "0", null and any other
        /// key share one string.
        /// </summary>
        public static string GetHeatMapParameters(string strChartDefault)
        {
            //sample parameter format
            switch (strChartDefault)
            {
                case "0":
                    return "\"Square\"\t65380\t355\t20";
                    

                case "1":
                    return "\"Square\"\t16777315\t100\t20";
                    
                default: return "\"Square\"\t65380\t355\t20";
            }
        }


        #endregion
        #region In Cell Charts

        /// <summary>
        /// Unlike the compare and heat map methods, this one declares its fallback up front and
        /// only overwrites it for keys "1" to "3". Any other key, including "0" and null, returns
        /// the first string unchanged.
        /// </summary>
        public static string GetBandParameters(string strChartDefault)
        {
            //sample parameter format
            string Parameters = "6030417\t-1\t-1\t1\t1\t1\t-1\t-1\t1\t1\t13224493\t\"BandFill\"\t\"\"\t-1\t\t\t\t\t\t\t\t\t\t16053334\t14934596\t12631584\t16514143";

            switch (strChartDefault)
            {
                case "1":
                    Parameters = "3421336\t-1\t-1\t1\t1\t1\t-1\t-1\t66147\t16712037\t13224493\t\"BandFill\"\t\"\"\t-1\t\t\t\t\t\t\t\t\t\t16053334\t14934596\t12631584\t13871853";
                    break;
                case "2":
                    Parameters = "1\t-1\t-1\t1\t1\t1\t-1\t-1\t66147\t16712037\t13224493\t\"BandFill\"\t\"\"\t-1\t\t\t\t\t\t\t\t\t\t15526468\t14136313\t13277910\t15264076";
                    break;
                case "3":
                    Parameters = "6710986\t-1\t-1\t1\t1\t1\t-1\t-1\t66147\t16712037\t13224493\t\"BandFill\"\t\"\"\t-1\t\t\t\t\t\t\t\t\t\t12040777\t11916895\t12379195\t16119385";
                    break;
            }
            return Parameters;
        }

        /// <summary>
        /// The fallback holds tabs only, so splitting it gives nothing but empty fields. Only keys
        /// "1" to "5" give values.
        /// </summary>
        public static string GetLineParameters(string strChartDefault)
        {
            //sample parameter format
            string Parameters = "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";

            switch (strChartDefault)
            {
                case "1":
                    Parameters = "-1\t-1\t-1\t1\t2\t1\t-1\t-1\t-1\t-1\t-1\t\t\t-1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "-1\t-1\t-1\t3\t1\t1\t16711780\t16711780\t325\t325\t-1\t\t\t-1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "3":
                    Parameters = "-1\t-1\t-1\t3\t1\t1\t-1\t-1\t-1\t-1\t-1\t\t\t228\t\"Average\"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "4":
                    Parameters = "-1\t-1\t-1\t1\t1\t1\t-1\t325\t-1\t-1\t13224493\t\"Average-1\"\t\"Average+1\"\t-1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "5":
                    Parameters = "-1\t-1\t13224493\t3\t1\t1\t-1\t-1\t-1\t-1\t-1\t\t\t-1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
            }
            return Parameters;
        }

        /// <summary>
        /// Key "5" returns an empty string rather than a string of tabs. Splitting that result on
        /// tabs gives a single empty entry, not one entry for each field.
        /// </summary>
        public static string GetAreaParameters(string strDefaultChart)
        {
            //sample parameter format
            string Parameters = "-1\t-1\t-1\t1\t1\t1\t-1\t-1\t-1\t-1\t-1\t\t\t-1\t\t0\t\t13224493\t1\t\"\"\t1\t\t\t\t\t\t\t\t\t";

            switch (strDefaultChart)
            {
                case "1":
                    Parameters = "8388708\t-1\t-1\t1\t1\t1\t-1\t-1\t-1\t-1\t-1\t\t\t-1\t\t0\t\t16764157\t1\t\"\"\t1\t\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "1\t-1\t-1\t1\t2\t1\t-1\t-1\t-1\t-1\t-1\t\t\t-1\t\t0\t\t13224493\t1\t\"\"\t1\t\t\t\t\t\t\t\t\t";
                    break;
                case "3":
                    Parameters = "-1\t-1\t-1\t3\t1\t1\t16711780\t16711780\t325\t325\t-1\t\t\t-1\t\t0\t\t13224493\t1\t\"\"\t1\t\t\t\t\t\t\t\t\t";
                    break;
                case "4":
                    Parameters = "-1\t-1\t-1\t3\t1\t1\t-1\t-1\t-1\t-1\t-1\t\t\t228\t\"Average\"\t0\t\t13224493\t1\t\"\"\t1\t\t\t\t\t\t\t\t\t";
                    break;
                case "5":
                    Parameters = "";
                    break;
            }
            return Parameters;
        }


        /// <summary>
        /// Keys "1" to "4" replace the fallback. A field written as \"\" is a quoted empty text,
        /// which is a different value from an empty field between two tabs.
        /// </summary>
        public static string GetColumnParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "-1\t-1\t-1\t-1\t1\t-1\t-1\t-1\t-1\t-1\t\t\t\t\"\"\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
                case "1":
                    Parameters = "10040215\t228\t-1\t-1\t1\t-1\t-1\t-1\t-1\t-1\t\t\t\t\"\"\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "-1\t-1\t-1\t-1\t3\t-1\t-1\t325\t16711780\t-1\t\t\t\t\"\"\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "3":
                    Parameters = "-1\t-1\t-1\t-1\t1\t-1\t-1\t-1\t-1\t228\t\"Average\"\t\t\t\"\"\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "4":
                    Parameters = "-1\t-1\t9869050\t-1\t3\t-1\t-1\t-1\t-1\t-1\t\t\t\t\"\"\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
            }
            return Parameters;
        }

        /// <summary>
        /// Only keys "1" and "2" give values. The fallback, like the trailing fields of both cases,
        /// is made of empty fields.
        /// </summary>
        public static string GetWinLoseParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
                case "1":
                    Parameters = "100\t7895260\t-1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "10040215\t228\t-1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
            }
            return Parameters;
        }

        /// <summary>
        /// GetDefaultParameters calls this with null, so the first string here is also the default
        /// Bar parameter set. Keys "1" to "5" change several fields.
        /// </summary>
        public static string GetBarParameters(string strChartDefault)
        {
            //sample parameter format
            string Parameters = "0\t15\t8388708\t16711780\t16737943\t16764157\t12632356\t9869050\t8421604\t3355543\t1\t-1\t\"0.00\"\t\"Arial\"\t10\t0\t0\t\t\t\t0\t\"0.0\"\t\t\t\t\t\t\t\t";

            switch (strChartDefault)
            {
                case "1":
                    Parameters = "0\t15\t8388708\t16711780\t16737943\t16764157\t12632356\t9869050\t8421604\t3355543\t2\t-1\t\"0.00\"\t\"Arial\"\t10\t0\t0\t\t\t\t0\t\"0.0\"\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "0\t15\t8388708\t16711780\t16737943\t16764157\t12632356\t9869050\t8421604\t3355543\t0\t-1\t\"0.00\"\t\"Arial\"\t10\t0\t4\t\t\t\t0\t\"0.0\"\t\"\"\t\t\t\t\t\t\t";
                    break;
                case "3":
                    Parameters = "1\t15\t8388708\t16711780\t16737943\t16764157\t12632356\t9869050\t8421604\t3355543\t0\t-1\t\"0.00\"\t\"Arial\"\t10\t0\t4\t0\t1\t\t0\t\"0%\"\t\"\"\t\t\t\t\t\t\t";
                    break;
                case "4":
                    Parameters = "0\t15\t16711780\t39523\t13207\t16764004\t355\t6723991\t26467\t8388836\t0\t-1\t\"0.00\"\t\"Arial\"\t10\t0\t4\t\t\t\t0\t\"0.0\"\t\"\"\t\t\t\t\t\t\t";
                    break;
                case "5":
                    Parameters = "0\t15\t3355543\t13224493\t10724359\t3355543\t13224493\t10724359\t3355543\t13224493\t0\t-1\t\"0.00\"\t\"Arial\"\t10\t0\t4\t\t\t\t0\t\"0.0\"\t\"\"\t\t\t\t\t\t\t";
                    break;
            }
            return Parameters;
        }


        /// <summary>
        /// The second field keeps braces and # characters inside a single field, because only tabs
        /// separate fields. Note that 100% has no quotes while \"0%\" does, and the quotes stay
        /// part of the value. GetDefaultParameters calls this with null and so receives the first
        /// string.
        /// </summary>
        public static string GetBulletParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "100\t{0#0.8#1.2#2}\t7895260\t10724359\t13224493\t1\t1\t0\t15\t1\t100%\t-1\t0\t-1\t1\t1\t4\t\t0\t\"0%\"\t\"\"\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
                case "1":
                    Parameters = "100\t{0#0.8#1.2#2}\t11235462\t14469633\t15526468\t1\t1\t0\t15\t1\t100%\t-1\t0\t-1\t1\t123\t4\t\t0\t\"0%\"\t\"\"\t\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "100\t{0#0.8#1.2#2}\t7895260\t10724359\t13224493\t1\t1\t1\t15\t100\t100%\t-1\t0\t-1\t1\t\t4\t\t0\t\"0%\"\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "3":
                    Parameters = "100\t{0#0.8#1.2#2}\t11235462\t14469633\t15526468\t1\t1\t1\t15\t100\t100%\t-1\t0\t-1\t1\t\t4\t\t0\t\"0%\"\t\t\t\t\t\t\t\t\t\t";
                    break;
            }
            return Parameters;
        }

        /// <summary>
        /// Keys "1" to "3" change only the first five fields. Every string here has the same empty
        /// trailing fields.
        /// </summary>
        public static string GetPieParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "26467\t52479\t16737943\t16764157\t12632356\t48\t8421604\t3355543\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
                case "1":
                    Parameters = "32868\t8421731\t9869050\t37\t12632356\t48\t8421604\t3355543\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "8388708\t16737943\t16777264\t16764157\t12632356\t48\t8421604\t3355543\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "3":
                    Parameters = "3355543\t8421604\t12632356\t16764157\t12632356\t48\t8421604\t3355543\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
            }
            return Parameters;
        }


        /// <summary>
        /// The switch has no cases, so every key, including null, returns the same string.
        /// </summary>
        public static string GetBoxPlotParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "15\t100\t100\t-1\t100\t100\t100\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
            }
            return Parameters;
        }


        /// <summary>
        /// The switch is empty, so the result is always the tab-only string, which splits into
        /// empty fields only.
        /// </summary>
        public static string GetLolliplotParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
            }
            return Parameters;
        }

        /// <summary>
        /// Here key "0" has its own string, and only null or an unknown key gets the tab-only
        /// fallback. In the four cases, the second field is the key divided by two, and the third
        /// field is 1 for even keys and 0 for odd ones. For example, "2" gives 10, 1, 1, 2.
        /// </summary>
        public static string GetDotPlotParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
                case "0":
                    Parameters = "10\t0\t1\t2\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "1":
                    Parameters = "10\t0\t0\t2\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "10\t1\t1\t2\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "3":
                    Parameters = "10\t1\t0\t2\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
            }
            return Parameters;
        }

        /// <summary>
        /// The switch is empty, so the key is ignored and the tab-only string is always returned.
        /// </summary>
        public static string GetHorizonParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
            }
            return Parameters;
        }

        /// <summary>
        /// In every string here, the first field lists names separated by | and the second lists
        /// one fewer | separated operators. The third field equals the number of names. For
        /// example, key "4" has five names, four operators and the value 5, so a new case should
        /// keep these counts in step.
        /// </summary>
        public static string GetIconParameters(string strTag)
        {
            //sample parameter format
            string Parameters = "\"Triangle|Rhomb|Circle\"\t\">|>=\"\t3\t0\t0\t9869050\t8421604\t50\t45\t3\t1\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";


            switch (strTag)
            {
                case "1":
                    Parameters = "\"Circle|Circle|Circle\"\t\">|>=\"\t3\t0\t0\t9869050\t8421604\t2\t22\t3\t1\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "2":
                    Parameters = "\"ArrowUp|ArrowDown\"\t\">\"\t2\t0\t0\t9869050\t8421604\t10\t3\t3\t1\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "3":
                    Parameters = "\"X|Checkmark\"\t\">\"\t2\t0\t0\t9869050\t8421604\t1\t1\t3\t1\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "4":
                    Parameters = "\"Circle100|Circle80|Circle60|Circle40|Circle20\"\t\">|>|>|>\"\t5\t80%\t60%\t40%\t20%\t56\t56\t56\t56\t56\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
                case "5":
                    Parameters = "\"Square100|Square80|Square60|Square40|Square20\"\t\">|>|>|>\"\t5\t80%\t60%\t40%\t20%\t56\t56\t56\t56\t56\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
                    break;
            }
            return Parameters;
        }

        #endregion

        #region General

        /// <summary>
        /// Gets The default parameters for the chart.
        /// </summary>
        /// <param name="chartType">The chart type to get the default parameters for.</param>
        /// <returns>An array of strings, one entry per parameter.</returns>
        public static string[] GetDefaultParameters(TalmeVio.Model.MicroChartTypes chartType)
        {
            // Bullet and Bar pass a null key, which matches no case in their getters and so
            // returns each getter's first string. Icon uses its own literal, which differs from
            // the first string of GetIconParameters only in its list of names.
            switch (chartType)
            {
                // String.Split keeps empty entries here, so every tab, including a trailing one,
                // produces an array element. The array length is the tab count plus one, which
                // keeps each parameter at a fixed index.
                case MicroChartTypes.Bullet: return GetBulletParameters(null).Split(new char[] { '\t' });
                case MicroChartTypes.Bar: return GetBarParameters(null).Split(new char[] { '\t' });
                case MicroChartTypes.Icon: return "\"ArrowUp|Circle|ArrowDown\"\t\">|>=\"\t3\t0\t0\t9869050\t8421604\t50\t45\t3\t1\t1\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t".Split(new char[] { '\t' });
                // Every chart type other than Bullet, Bar and Icon ends up here, including types
                // that have a getter above, so adding a type means adding a case.
                default: throw new NotImplementedException(String.Format("'{0}' is not a recognised {1}.", chartType, "chartType"));
            }
        }
        #endregion
    }
}
