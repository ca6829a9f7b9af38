using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NReco.PivotData;
using TalmeVio.Collections;

namespace TalmeVio.Data.PivotTable.Calculations
{
    /// <summary>
    /// This analyser would take a mdx "calculation" and convert it into an executable
    /// if there was an odd thing that SSAS might return then we throw to let the agg calc deal 
    /// with the exception
    /// </summary>
    public static class CalculationAnalyser
    {
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        private static string[] BannedWords = { "System", "Microsoft" };

        /// <summary>
        /// Both caches are static and concurrent and never shrink. The key is the exact expression
        /// text, so expressions that differ only in spacing or case are compiled separately.
        /// </summary>
        static ConcurrentDictionary<string, Tuple<CalculateDelegate, List<string>>> CompiledMdxExpressions =
            new ConcurrentDictionary<string, Tuple<CalculateDelegate, List<string>>>();

        static ConcurrentDictionary<string, CalculateDelegate> CompiledDotNetExpressions = new ConcurrentDictionary<string, CalculateDelegate>();

        private const string ArgumentsVariableName = "xl3Args";
       
        /// <summary>
        /// This would compile the passed in MDX expression and cache it for future use if repeatedly called.
        /// The expression must be of the form returned by a SSAS session i.e. with union, min etc,
        /// we compile it to a System.Data.DataTable.Compute and return a delegate 
        /// to evaluate it subsquently.
        /// It also returns a list of the measures names so our read handlers can 
        /// work out what other measures they need to request from any underlying data source
        /// to pass in as params to calling the delegate
        /// </summary>
        /// <param name="expression">The MDX expression</param>
        /// <param name="mdxMeasures">The measures this expression references (order corresponds with the parameter of the returned expression)</param>
        /// <returns></returns>
        public static CalculateDelegate GetCompiledMdxExpression(string expression, out List<string> mdxMeasures)
        {
            // GetOrAdd may run the factory more than once when called in parallel. Only one result
            // is kept, and compiling has no side effects beyond the cache.
            var x = CompiledMdxExpressions.GetOrAdd(expression, (e) =>
            {
                List<string> m;
                var ret = CompileMdxExpression(e, out m);
                
                return Tuple.Create(ret, m);
            });

            mdxMeasures = x.Item2;
            return x.Item1;
        }

        /// <summary>
        /// This creates a delegate that would evaluate to runtime the passed in MDX expression
        /// Measure names, as present in MDX are replaced with a unique number based placeholder
        /// so that our code generation portion would then substitute this with the passed in result sets
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="mdxMeasures"></param>
        /// <returns></returns>
        private static CalculateDelegate CompileMdxExpression(string expression, out List<string> mdxMeasures)
        {
            // Every bracketed reference becomes a placeholder, numbered in the order it first
            // appears.
            string newExpression = ParseMdx(expression, false, out mdxMeasures /*The measures that this expression references*/);

            var dt = new DataTable();
            // Evaluated once with every argument set to 1, so a malformed expression throws here
            // and is never cached.
            EvaluateExpression(mdxMeasures.Select(m => (double?)1.0).ToArray(), newExpression, dt);

            // The DataTable is shared by every later call of the delegate.
            return CompiledDotNetExpressions.GetOrAdd(newExpression,
                (e) => { var ret = new CalculateDelegate(t => { lock (dt) return EvaluateExpression(t, e, dt); }); return ret; });
        }


        /// <summary>
        /// Will take the expression a padd values in and evaluate it
        /// </summary>
        /// <param name="vals"></param>
        /// <param name="expression"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        private static object EvaluateExpression(double?[] vals, string expression, DataTable table)
		{
			string cs = expression;

			// Plain text replacement. Once there are 11 or more arguments, xl3Args(1) does not
			// occur inside xl3Args(10), because the closing parenthesis stops it matching.
			for (int i = 0; i < vals.Length; i++)
			{
				// replace each variable with its value
                string val = "null";
                // A missing value becomes the literal null. Invariant culture keeps the decimal
                // point from turning into a comma.
                if (vals[i].HasValue)
                    val = vals[i].Value.ToString(CultureInfo.InvariantCulture);
                cs = cs.Replace(ArgumentsVariableName + "(" + i.ToString() + ")", val);
			}
            object ret = table.Compute(cs, "");
            // A null result from Compute is returned as null rather than DBNull.
            if (ret is DBNull)
                ret = null;
            return ret;
        }

        /// <summary>
        /// Parse MDX expressions into a suitable expression, replacing measure names with a placeholder to avoid
        /// naming conflicts for the next stage of the compilation
        /// </summary>
        /// <param name="mdxexpr">The input expression, as present in MDX, i.e. may have things like [Meaures].[First Meaures]</param>
        /// <param name="isCS">Whether the placeholders use square brackets rather than parentheses</param>
        /// <param name="measures">The list of measures in the expression in order</param>
        /// <returns>The rewritten expression, with each member reference replaced by its placeholder, so for instance [Measures].[Total Deducted] becomes xl3Args(0)</returns>
        private static string ParseMdx(string mdxexpr, bool isCS, out List<string> measures)
        {
            var measureToVariable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var meas = new List<string>();

            // Matches [a] followed by any number of .[b], .&[b] or &[b] parts, so a whole member
            // path counts as one reference. Brackets inside a name are not allowed.
            string resultExpression = Regex.Replace(mdxexpr, @"\[[^\]]*\]((\.|\.&|&)\[[^\]]*\])*",
                new MatchEvaluator(m =>
                {
                    var match = m.Value;
                    string vName;

                    // The lookup ignores case, so [Measures].[X] and [measures].[x] share one
                    // placeholder, and the spelling seen first is the one kept.
                    if (!measureToVariable.TryGetValue(match, out vName))
                    {
                        vName = ArgumentsVariableName + (isCS ? "[" + meas.Count.ToString() + "]" :
                                                                             "(" + meas.Count.ToString() + ")");
                        meas.Add(match);
                        measureToVariable[match] = vName;
                    }

                    return vName;
                }));

            measures = meas;
            return resultExpression;
        }

    }
}
