/*
 * Lets a set function work in one of two ways, chosen by RequiresValues. It either receives each
 * member or tuple paired with its value, fetched through Executor, or it works on the bare members
 * and tuples.
 */
using TalmeVio.Data.PivotTable.DataAccess;
using TalmeVio.Data.ReportDefinition;
using NReco.PivotData;
using System;
using System.Collections.Generic;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    /// <summary>
    /// Base class for processors that get passed all the values for set functions such as Ranking
    /// </summary>
    internal abstract class SetFunctionProcessor<TValue> : ISetFunctionProcessor
    {
        protected string[] _hierarchies;

        /// <summary>
        /// Must be assigned before Process is called when RequiresValues is true; nothing in this
        /// class sets it.
        /// </summary>
        internal SetFunctionExecutor<TValue> Executor;

        internal SetFunctionProcessor(string[] hierarchies)
        {
            _hierarchies = hierarchies;
        }

        public virtual IEnumerable<object> Process(IEnumerable<object> members)
        {
            if (RequiresValues)
            {
                // Single members are valued along the first hierarchy only.
                var values = Executor.Execute(_hierarchies[0], members);
                return ProcessValues(values);
            }
            else
            {
                return ProcessMembers(members);
            }
        }

        public virtual IEnumerable<object[]> Process(IEnumerable<object[]> tuples)
        {
            if (RequiresValues)
            {
                // Tuples use every hierarchy in the order of _hierarchies, which must match the
                // positions within each tuple.
                var values = Executor.Execute(_hierarchies, tuples);
                return ProcessValues(values);
            }
            else
            {
                return ProcessTuples(tuples);
            }
        }

        protected virtual IEnumerable<T> ProcessValues<T>(CellValue<T,TValue>[] values)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A subclass returning true overrides ProcessValues, which serves both members and tuples;
        /// a subclass returning false overrides ProcessMembers and ProcessTuples.
        /// </summary>
        internal abstract bool RequiresValues { get; }

        protected virtual IEnumerable<object> ProcessMembers(IEnumerable<object> members)
        {
            throw new NotImplementedException();
        }

        protected virtual IEnumerable<object[]> ProcessTuples(IEnumerable<object[]> tuples)
        {
            throw new NotImplementedException();
        }
    }
}
