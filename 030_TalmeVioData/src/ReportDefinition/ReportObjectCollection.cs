/*
 * A serialisable list of report objects keeps each item's Parent pointing at the collection. Every
 * add or insert path sets it to this, and every remove path sets it back to null before the item
 * leaves. Closest lookups on items can therefore walk up through the collection to its own Parent.
 */
using System.Collections.Generic;
using System;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
  public abstract class ReportObjectCollection<T> : SerialisableObjectCollection<T>, IReportObject, IReportObjectCollection<T>
    where T : IReportObject, new()
  {
    public ReportObjectCollection(string XmlNodeName)
      : base(XmlNodeName)
    { }

    #region IReportObject
    public IReportObject Parent { get; set; }
    #endregion

    #region ISerialise
    public override void ReadXml(System.Xml.XmlReader reader)
    {
      base.ReadXml(reader);
      // Items added by the base reader get their parent here, once the whole element has been
      // read.
      foreach (IReportObject item in this)
      {
        item.Parent = this;
      }
    }
    #endregion

    #region IList
    public override void Add(T item)
    {
      item.Parent = this;
      base.Add(item);
    }

    public override void AddRange(IEnumerable<T> collection)
    {
      foreach (T item in collection)
      {
        item.Parent = this;
      }
      base.AddRange(collection);
    }

    public override bool Remove(T item)
    {
      item.Parent = null;
      return base.Remove(item);
    }

    public override int RemoveAll(Predicate<T> match)
    {
      // FindAll runs first because the matches can no longer be found once base.RemoveAll has
      // taken them out.
      foreach (T item in this.FindAll(match))
      {
        item.Parent = null;
      }
      return base.RemoveAll(match);
    }

    public override void RemoveAt(int index)
    {
      T item = this[index];
      item.Parent = null;
      base.RemoveAt(index);
    }

    public override void RemoveRange(int index, int count)
    {
      // The items from index through index plus count minus one are detached. For index 2 and
      // count 3 these are items 2, 3 and 4.
      for (int i = 0; i < count; i++)
      {
        T item = this[index + i];
        item.Parent = null;
      }
      base.RemoveRange(index, count);
    }

    public override void Insert(int index, T item)
    {
      item.Parent = this;
      base.Insert(index, item);
    }

    public override void InsertRange(int index, IEnumerable<T> collection)
    {
      foreach (T item in collection)
      {
        item.Parent = this;
      }
      base.InsertRange(index, collection);
    }

    public override void Clear()
    {
      foreach (T item in this)
      {
        item.Parent = null;
      }
      base.Clear();
    }

    public override T this[int index]
    {
      get
      {
        return base[index];
      }
    }
    #endregion
  }
}
