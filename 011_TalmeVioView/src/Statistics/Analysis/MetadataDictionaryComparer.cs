/*
 * Compares string dictionaries only on the keys listed in props; other entries are ignored.
 */
using System.Collections.Generic;

namespace TalmeVio.View.Statistics.Analysis
{
    internal class MetadataDictionaryComparer : IEqualityComparer<Dictionary<string, string>>
    {
        private string[] _props;

        public MetadataDictionaryComparer(string[] props)
        {
            _props = props;
        }

        public bool Equals(Dictionary<string, string> x, Dictionary<string, string> y)
        {
            foreach (string prop in _props)
            {
                // Indexing throws KeyNotFoundException when either dictionary lacks a listed key.
                if (x[prop] != y[prop])
                {
                    return false;
                }
            }
            return true;
        }

        public int GetHashCode(Dictionary<string, string> obj)
        {
            string key = "";

            foreach (string prop in _props)
            {
                // Joins the listed values, each followed by a colon, e.g. x and y give "x:y:", so
                // dictionaries that are equal here hash alike.
                key += obj[prop] + ":";
            }
            return key.GetHashCode();
        }
    }
}
