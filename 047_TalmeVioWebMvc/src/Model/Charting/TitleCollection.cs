/*
 * Adapts a System.Web.UI.DataVisualization.Charting title collection to the TalmeVio title
 * collection. A wrapper is cached per underlying title so the indexers return the same wrapper
 * each time. Count and lookups read the wrapped collection, Clear empties both it and the cache,
 * and equality follows the wrapped collection.
 */
using System.Collections.Generic;
using MSC=System.Web.UI.DataVisualization.Charting;

namespace TalmeVio.Web.Mvc.Model.Charting
{
	public class TitleCollection : TalmeVio.Model.Charting.TitleCollection
	{
		internal readonly MSC.TitleCollection _titles;
		readonly Dictionary<MSC.Title, TalmeVio.Model.Charting.Title> _customObjects;

		internal TitleCollection(MSC.TitleCollection titles)
		{
			_titles = titles;
			_customObjects = new Dictionary<System.Web.UI.DataVisualization.Charting.Title, TalmeVio.Model.Charting.Title>();
		}

		public override TalmeVio.Model.Charting.Title Add(string Name)
		{
			// This Add does not put the new wrapper in the cache, so a later indexer read returns
			// a different wrapper for the same title. The two still compare equal because Title
			// equality follows the wrapped title.
			return new Title(_titles.Add(Name));
		}

		public override void Add(TalmeVio.Model.Charting.Title title)
		{
			// Caches before adding to the charting collection. A title already cached makes
			// Dictionary.Add throw, so it is not added twice; a non-Title wrapper fails the cast.
			_customObjects.Add(((Title)title)._title, title);
			_titles.Add(((Title)title)._title);
		}

		public override int Count
		{
			get { return _titles.Count; }
		}

		public override TalmeVio.Model.Charting.Title this[int index]
		{
			get 
			{
				MSC.Title title = _titles[index];
				TalmeVio.Model.Charting.Title t;
				// A title added straight to the charting collection gets its wrapper here on first
				// read, and later reads return that same object.
				if (!_customObjects.TryGetValue(title, out t))
				{
					t = new Title(title);
					_customObjects.Add(title, t);
				}
				return t;
			}
		}

		public override TalmeVio.Model.Charting.Title this[string name]
		{
			get 
			{
				// Same lazy caching as the int indexer, with the title located by name.
				MSC.Title title = _titles[name];
				TalmeVio.Model.Charting.Title t;
				if (!_customObjects.TryGetValue(title, out t))
				{
					t = new Title(title);
					_customObjects.Add(title, t);
				}
				return t;
			}
		}

		public override void Clear()
		{
			_titles.Clear();
			_customObjects.Clear();
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (!(obj is TitleCollection cs))
				return false;
			return _titles == cs._titles;
		}

		public override bool Equals(TalmeVio.Model.Charting.TitleCollection o)
		{
			// Null gives false, but a different TalmeVio TitleCollection subclass fails the cast
			// with InvalidCastException.
			return o != null && _titles == ((TitleCollection)o)._titles;
		}

		public override int GetHashCode()
		{
			return _titles.GetHashCode();
		}

		public static bool operator ==(TitleCollection a, TitleCollection b)
		{
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			if (a is null || b is null)
			{
				return false;
			}
			return (a._titles == b._titles);
		}

		public static bool operator !=(TitleCollection a, TitleCollection b)
		{
			return !(a == b);
		}
	}
}
