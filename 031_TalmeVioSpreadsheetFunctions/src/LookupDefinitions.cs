/*
 * Defines two immutable lookup keys. One stores a cell reference with a connection id, hierarchies
 * and members; the other stores a cell reference with a connection id, a measure, columns and
 * values. Each Matches method compares a candidate's fields with the stored ones and returns false
 * at the first difference. The cell reference is stored but never compared, so definitions from
 * different cells can match the same request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TalmeVio.Collections;

namespace TalmeVio.SpreadsheetFunctions
{
    class LookupDefinition
    {
        readonly string _fullCellRef;
        readonly int _connectionId;
        readonly ReadOnlyCollection<string> _hierarchies;
        readonly ReadOnlyCollection<string> _members;

        public LookupDefinition(string fullCellRef, int connectionId, string[] hierarchies, string[] members)
        {
            _fullCellRef = fullCellRef;
            _connectionId = connectionId;
            // ReadOnlyCollection wraps the given array instead of copying it. Callers cannot
            // change the array through this object, but edits to the original array still show
            // through. A null array makes the constructor throw ArgumentNullException.
            _hierarchies = new ReadOnlyCollection<string>(hierarchies);
            _members = new ReadOnlyCollection<string>(members);
        }

        public string FullCellRef => _fullCellRef;

        public int ConnectionId => _connectionId;

        public ReadOnlyCollection<string> Hierarchies => _hierarchies;

        public ReadOnlyCollection<string> Members => _members;

        /// <summary>
        /// The connection id is tested first, as a plain integer compare. Members are compared
        /// before hierarchies, and each list comparison is delegated to IList.Equals.
        /// </summary>
        public bool Matches(int connectionId, string[] hierarchies, string[] members)
        {
            if (connectionId != _connectionId)
                return false;

            if (!IList.Equals(members, _members))
                return false;

            if (!IList.Equals(hierarchies, _hierarchies))
                return false;

            return true;
        }
    }

    class TabularLookupDefinition
    {
        readonly string _fullCellRef;
        readonly int _connectionId;
        readonly string _measure;
        readonly ReadOnlyCollection<string> _columns;
        readonly ReadOnlyCollection<object> _values;

        public TabularLookupDefinition(string fullCellRef, int connectionId, string measure, string[] cols, object[] values)
        {
            _fullCellRef = fullCellRef;
            _connectionId = connectionId;
            _measure = measure;
            _columns = new ReadOnlyCollection<string>(cols);
            // As with the other class, a null cols or values array throws here, and both arrays
            // are wrapped rather than copied.
            _values = new ReadOnlyCollection<object>(values);
        }

        public string FullCellRef => _fullCellRef;

        public int ConnectionId => _connectionId;

        public string Measure => _measure;

        public ReadOnlyCollection<string> Columns => _columns;

        public ReadOnlyCollection<object> Values => _values;

        public bool Matches(int connectionId, string measure, string[] columns, object[] values)
        {
            if (connectionId != _connectionId)
                return false;

            // String == is ordinal and case-sensitive, so "Sales" does not match "sales", and a
            // null measure matches only a stored null.
            if (measure != _measure)
                return false;

            if (!IList.Equals(columns, _columns))
                return false;

            if (!IList.Equals(values, _values))
                return false;

            return true;
        }
    }
}
