/*
 * Stores command parameters in a list of CsvParameter. Every incoming object is cast, so any other
 * type raises InvalidCastException. Name lookups compare ParameterName with case-sensitive ordinal
 * equality and use the first match.
 */
namespace TalmeVio.Data.CsvClient
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;

    public class CsvParameterCollection : DbParameterCollection
    {
        private List<CsvParameter> _parameters = new List<CsvParameter>();
        public override Int32 Count => _parameters.Count;
        public override Object SyncRoot => _parameters;

        public override Int32 Add(Object value)
        {
            _parameters.Add((CsvParameter)value);
            // Returns the count after adding, so the first Add returns 1.
            return _parameters.Count;
        }

        public override void AddRange(Array values)
        {
            // Cast throws for any element that is not a CsvParameter.
            _parameters.AddRange(values.Cast<CsvParameter>());
        }

        public override void Clear()
        {
            _parameters.Clear();
        }

        public override Boolean Contains(Object value)
        {
            return _parameters.Contains((CsvParameter)value);
        }

        public override Boolean Contains(String value)
        {
            return _parameters.Any(p => p.ParameterName == value);
        }

        public override void CopyTo(Array array, Int32 index)
        {
            // The target must actually be a CsvParameter[]; an object[] fails the cast.
            _parameters.CopyTo((CsvParameter[])array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }

        public override Int32 IndexOf(Object value)
        {
            return _parameters.IndexOf((CsvParameter)value);
        }

        public override Int32 IndexOf(String parameterName)
        {
            return _parameters.FindIndex(p => p.ParameterName == parameterName);
        }

        public override void Insert(Int32 index, Object value)
        {
            _parameters.Insert(index, (CsvParameter)value);
        }

        public override void Remove(Object value)
        {
            _parameters.Remove((CsvParameter)value);
        }

        public override void RemoveAt(Int32 index)
        {
            _parameters.RemoveAt(index);
        }

        public override void RemoveAt(String parameterName)
        {
            // An unknown name gives index -1, and RemoveAt then throws
            // ArgumentOutOfRangeException.
            _parameters.RemoveAt(IndexOf(parameterName));
        }

        protected override DbParameter GetParameter(Int32 index) => _parameters[index];
        /// <summary>
        /// An unknown name returns null here, whereas the by-name setter and RemoveAt throw.
        /// </summary>
        protected override DbParameter GetParameter(String parameterName) => _parameters.FirstOrDefault(p => p.ParameterName == parameterName);
        protected override void SetParameter(Int32 index, DbParameter value)
        {
            _parameters[index] = (CsvParameter)value;
        }

        protected override void SetParameter(String parameterName, DbParameter value)
        {
            // Replaces the first parameter with a matching name in place. An unknown name throws,
            // as in RemoveAt(String).
            _parameters[IndexOf(parameterName)] = (CsvParameter)value;
        }
    }
}
