/*
 * Exposes the library legend collection through the model API while keeping a dictionary from
 * library legends to wrappers. Indexing the same legend twice returns the same wrapper, and a
 * caller's own wrapper passed to Add is handed back by the indexer. Clear empties both the library
 * collection and the dictionary so they stay in step.
 */
using System.Collections.Generic;

namespace TalmeVio.Excel.Model.Charting
{
    public class LegendCollection : TalmeVio.Model.Charting.LegendCollection
    {
        internal readonly System.Windows.Forms.DataVisualization.Charting.LegendCollection _legends;

        /// <summary>
        /// Maps each library legend to the wrapper returned for it.
        /// </summary>
        private readonly Dictionary<System.Windows.Forms.DataVisualization.Charting.Legend, TalmeVio.Model.Charting.Legend> _customObjects;

        internal LegendCollection(System.Windows.Forms.DataVisualization.Charting.LegendCollection legends)
        {
            _legends = legends;
            _customObjects = new Dictionary<System.Windows.Forms.DataVisualization.Charting.Legend, TalmeVio.Model.Charting.Legend>();
        }


        public override TalmeVio.Model.Charting.Legend Add(string Name)
        {
            // The wrapper made here is not stored, so a later indexer read creates and caches a
            // separate wrapper; both still compare equal because they wrap the same legend.
            return new Legend(_legends.Add(Name));
        }

        public override void Add(TalmeVio.Model.Charting.Legend legend)
        {
            // The legend must be this assembly's Legend. The dictionary entry is added first, so a
            // legend already mapped throws ArgumentException before the library collection
            // changes.
            var leg = ((Legend)legend)._legend;
            _customObjects.Add(leg, legend);
            _legends.Add(leg);
        }

        public override int Count 
        {         
            get { return _legends.Count; }
        }

        public override TalmeVio.Model.Charting.Legend this[int index] 
        {
            get
            {
                var leg = (_legends[index]);
                TalmeVio.Model.Charting.Legend value;
                // First read of a legend not yet mapped creates its wrapper and records it.
                if (!_customObjects.TryGetValue(leg, out value))
                {
                    value = new Legend(leg);
                    _customObjects.Add(leg, value);
                }
                return value;
            }
        }

        public override void Clear()
        {
            _legends.Clear();
            _customObjects.Clear();
        }
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var p = obj as LegendCollection;
            if ((object)p == null)
                return false;
            return (this._legends) == (p._legends);
        }
        public override bool Equals(TalmeVio.Model.Charting.LegendCollection o)
        {
            if ((object)o == null) return false;
            return (this._legends) == (((LegendCollection)o)._legends);
        }
        public override int GetHashCode()
        {
            return this._legends.GetHashCode();
        }
        public static bool operator ==(LegendCollection a, LegendCollection b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a._legends == b._legends;
        }

        public static bool operator !=(LegendCollection a, LegendCollection b)
        {
            return !(a == b);
        }
    }
}
