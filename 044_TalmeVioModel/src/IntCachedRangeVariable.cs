/*
 * Five range-backed variables, one each for int, double, bool, string and DateTime, wrap their
 * base class's GetValueFromRange so the range is read once and the result is reused until
 * ClearCache is called. Each class keeps the cached result in a private field. The value-type
 * versions use a nullable whose HasValue marks a filled cache, while the string version needs a
 * separate flag. All five report the same XML element name, "cachedrangevariable", whatever their
 * value type. Callers must call ClearCache whenever the underlying range may have changed, or they
 * keep getting the first value read.
 */
using System;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
   public class IntCachedRangeVariable : IntRangeVariable, ICachedVariable, ISerialisableObject, IXmlSerializable
   {
       /// <summary>
       /// Null until the first read; once it holds a value, later reads skip the range entirely.
       /// </summary>
       private Nullable<int> _valueCache;

       public IntCachedRangeVariable()
       {
       }

       public IntCachedRangeVariable(Range range)
           : base(range)
       {
       }

       protected override String XmlElementName
       {
           get { return "cachedrangevariable"; }
       }

       /// <summary>
       /// Reads through the base class only when the cache is empty. GetValueOrDefault cannot fall
       /// back to the default here, because an empty field was filled on the line before.
       /// </summary>
       protected override int GetValueFromRange()
       {
           if (!_valueCache.HasValue)
           {
               _valueCache = base.GetValueFromRange();
           }

           return _valueCache.GetValueOrDefault();
       }

       /// <summary>
       /// Empties the cache so the next GetValueFromRange call reads the range again.
       /// </summary>
       public void ClearCache()
       {
           _valueCache = null;
       }
   }

   public class DoubleCachedRangeVariable : DoubleRangeVariable, ICachedVariable, ISerialisableObject, IXmlSerializable
   {
       private Nullable<Double> _valueCache;

       public DoubleCachedRangeVariable()
       {
       }

       public DoubleCachedRangeVariable(Range range)
           : base(range)
       {
       }

       protected override String XmlElementName
       {
           get { return "cachedrangevariable"; }
       }

       protected override double GetValueFromRange()
       {
           if (!_valueCache.HasValue)
           {
               _valueCache = base.GetValueFromRange();
           }

           return _valueCache.GetValueOrDefault();
       }

       public void ClearCache()
       {
           _valueCache = null;
       }
   }

   public class BoolCachedRangeVariable : BoolRangeVariable, ICachedVariable, ISerialisableObject, IXmlSerializable
   {
       private Nullable<Boolean> _valueCache;

       public BoolCachedRangeVariable()
       {
       }

       public BoolCachedRangeVariable(Range range)
           : base(range)
       {
       }

       protected override String XmlElementName
       {
           get { return "cachedrangevariable"; }
       }

       public BoolCachedRangeVariable(Range range, String trueString, String falseString)
           : base(range, trueString, falseString)
       {
       }

       /// <summary>
       /// A cached false still counts as a value: HasValue, not the bool itself, decides whether
       /// the range is read again.
       /// </summary>
       protected override Boolean GetValueFromRange()
       {
           if (!_valueCache.HasValue)
           {
               _valueCache = base.GetValueFromRange();
           }

           return _valueCache.GetValueOrDefault();
       }

       public void ClearCache()
       {
           _valueCache = null;
       }
   }

   public class StringCachedRangeVariable : StringRangeVariable, ICachedVariable, ISerialisableObject, IXmlSerializable
   {
       /// <summary>
       /// A separate flag is needed because null is itself a valid string result; testing
       /// _valueCache for null would re-read the range every time the range yields null.
       /// </summary>
       private bool _valueCached = false;
       private String _valueCache = null;

       public StringCachedRangeVariable()
       {
       }

       public StringCachedRangeVariable(Range range)
           : base(range)
       {
       }

       protected override String XmlElementName
       {
           get { return "cachedrangevariable"; }
       }

       protected override String GetValueFromRange()
       {
           if (!_valueCached)
           {
               _valueCache = base.GetValueFromRange();
               _valueCached = true;
           }

           return _valueCache;
       }

       /// <summary>
       /// Both fields are reset so the next read goes back to the range and the old string is no
       /// longer held.
       /// </summary>
       public void ClearCache()
       {
           _valueCache = null;
           _valueCached = false;
       }
   }

   public class DateTimeCachedRangeVariable : DateTimeRangeVariable, ICachedVariable, ISerialisableObject, IXmlSerializable
   {
       private Nullable<DateTime> _valueCache;

       public DateTimeCachedRangeVariable()
       {
       }

       public DateTimeCachedRangeVariable(Range range)
           : base(range)
       {
       }

       protected override String XmlElementName
       {
           get { return "cachedrangevariable"; }
       }

       protected override DateTime GetValueFromRange()
       {
           if (!_valueCache.HasValue)
           {
               _valueCache = base.GetValueFromRange();
           }

           return _valueCache.GetValueOrDefault();
       }

       public void ClearCache()
       {
           _valueCache = null;
       }
   }
}
