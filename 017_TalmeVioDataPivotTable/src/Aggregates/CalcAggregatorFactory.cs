using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotTable.Calculations;
using NReco.PivotData;
using TalmeVio.Data.PivotTable.DataAccess;

namespace TalmeVio.Data.PivotTable.Aggregates
{
    /// <summary>
    /// This class keeps the column indexes of its parameters in an internal aggregator
    /// </summary>
    class CalculatedAggregator : IAggregator
    {
        private CalculateDelegate _del;
        private int[] _aggIdxs;

        private ulong count = 0;

        public CalculatedAggregator(CalculateDelegate del, int[] aggIdxs)
        {
            _del = del;
            this._aggIdxs = aggIdxs;
        }

        public CalculatedAggregator(CalculateDelegate del, int[] aggIdxs, object state)
            : this(del, aggIdxs)
        {
            // The state must be a boxed ulong, as GetState returns, otherwise the cast throws.
            this.count = (ulong)state;
        }

        /// <summary>
        /// The aggregator that created us
        /// </summary>
        public CompositeAggregator ParentAggregator { get; set; }

        public void Push(object r, Func<object, string, object> getValue)
        {
            this.count++;
        }

        /// <summary>
        /// ParentAggregator must be set first, which CompositeCalculatedAggregatorFactory does. Any
        /// exception is returned as the value rather than thrown, so a bad calculation shows up per
        /// cell.
        /// </summary>
        public object Value
        {
            get
            {
                try
                {
                    var parms = new double?[this._aggIdxs.Length];
                    for (int i = 0; i < parms.Length; i++)
                    {
                        object v = this.ParentAggregator.Aggregators[this._aggIdxs[i]].Value;
                        // Values are parsed with the current culture, while EvaluateExpression
                        // formats them with the invariant culture.
                        parms[i] = ReaderHelper.GetNumber(v, CultureInfo.CurrentCulture);
                    }
                    return this._del(parms);
                }
                catch (Exception e)
                {
                    return e;
                }
            }
        }

        public uint Count
        {
            // Counts above uint.MaxValue wrap around.
            get { return (uint)this.count; }
        }

        public void Merge(IAggregator aggr)
        {
            // CalculatedAggregators can't be used in a query execution enviromment
        }

        public object GetState()
        {
            return this.count;
        }
    }

    /// <summary>
    /// Maintains a list of the indexes of the measures we require to evaluate
    /// this calculation, and the MDX string, and provides a means to evaluate the calculation once passed in its parameters
    /// </summary>
    class CalculatedAggregatorFactory : IAggregatorFactory
    {
        private string _expresssion;
        private CalculateDelegate _runner;
        private int[] _aggregateIndexes;

        public CalculatedAggregatorFactory(string expresssion)
        {
            this._expresssion = expresssion;
        }

        #region IAggregatorFactory Members

        /// <summary>
        /// Must run before Create, or the delegate and indexes are null. A referenced measure must
        /// exist in measureIndexes, looked up by its exact text from the expression.
        /// </summary>
        public void Initialise(Dictionary<string, int> measureIndexes)
        {
            List<string> mdxForCalculation;

            this._runner = CalculationAnalyser.GetCompiledMdxExpression(this._expresssion, out mdxForCalculation);

            this._aggregateIndexes = new int[mdxForCalculation.Count];

            for (int i = 0; i < mdxForCalculation.Count; i++)
            {
                // store the column indexes referenced by this calc
                int idx;
                if (!measureIndexes.TryGetValue(mdxForCalculation[i], out idx))
                {
                    throw new Exception("Could not find object " + mdxForCalculation[i]);
                }
                this._aggregateIndexes[i] = idx;
            }
        }

        public IAggregator Create()
        {
            return new CalculatedAggregator(this._runner, this._aggregateIndexes);
        }

        public IAggregator Create(object state)
        {
            return new CalculatedAggregator(this._runner, this._aggregateIndexes, state);
        }

        /// <summary>
        /// Two factories are equal when their expressions match exactly. GetHashCode is not
        /// overridden to match.
        /// </summary>
        public override bool Equals(object obj)
        {
            var rhs = obj as CalculatedAggregatorFactory;
            if (rhs == null)
                return false;

            return rhs._expresssion == this._expresssion;
        }
        #endregion
    }

    /// <summary>
    /// Wraps a composite factory so that every calculated child aggregator gets a link to its
    /// parent and can read the other measures.
    /// </summary>
    class CompositeCalculatedAggregatorFactory : IAggregatorFactory
    {
        private CompositeAggregatorFactory _aggFac;

        // Cache the positions of the factories that are CalculatedAggregatorFactories, so we can assign the parent
        // property when we create instances
        private int[] _calcIdxs;

        public CompositeCalculatedAggregatorFactory(params IAggregatorFactory[] aggrFactories)
        {
            this._aggFac = new CompositeAggregatorFactory(aggrFactories);
        }
        #region IAggregatorFactory Members

        /// <summary>
        /// Configure the factories
        /// </summary>
        public void Initialise(Dictionary<string, int> measureIndexes)
        {
            List<int> calculations = new List<int>();
            // loop through each aggregator that has been passed in and see if its a calculation
            for (int i = 0; i < this._aggFac.Factories.Length; i++)

            {
                var calc = this._aggFac.Factories[i] as CalculatedAggregatorFactory;
                if (calc != null)
                {
                    // configure
                    calc.Initialise(measureIndexes);

                    //store the indexes into the aggregator where we put it
                    calculations.Add(i);
                }
            }
            this._calcIdxs = calculations.ToArray();
        }

        public IAggregator Create()
        {
            IAggregator aggr = this._aggFac.Create();

            this.AssignParents(aggr);

            return aggr;
        }

        public IAggregator Create(object state)
        {
            IAggregator aggr = this._aggFac.Create(state);

            this.AssignParents(aggr);

            return aggr;
        }

        /// <summary>
        /// Set the parent for any child calculations
        /// </summary>
        /// <param name="aggr"></param>
        private void AssignParents(IAggregator aggr)
        {
            if (this._calcIdxs.Length == 0)
                return;

            foreach (int i in this._calcIdxs)
            {
                // This assumes the inner factory returns a CompositeAggregator whose children
                // follow the factory order.
                var calc = (CalculatedAggregator)((CompositeAggregator)aggr).Aggregators[i];

                // Assign the parent in so we have access to anything else we may need i.e. other calculated aggregators
                calc.ParentAggregator = aggr as CompositeAggregator;
            }
        }

        /// <summary>
        /// Compares the inner composite against obj directly, so this only matches when obj equals
        /// the inner factory, not another wrapper.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this._aggFac.Equals(obj);
        }

        public override int GetHashCode()
        {
            return this._aggFac.GetHashCode();
        }

        #endregion
    }
}
