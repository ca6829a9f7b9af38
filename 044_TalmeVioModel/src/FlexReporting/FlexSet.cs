/*
 * Models one flex set, an optionally named MDX variable with an auto-expand flag and an optional
 * formula source range, and reads and writes it as a flexset element. The MDX variable writes
 * itself, and ReadXml recovers it through ReadUnknownElement by checking the variable's name.
 * FlexSetCollection drops sets whose formula cell no longer holds a set formula, and finds sets by
 * name, by formula cell or by position.
 */
using System.Linq;
using System.Xml;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.FlexReporting
{
  public class FlexSet : SerialisableObject
  {
    #region Public Properties

    public string Name { get; set; }

    public IVariable<string> MDX { get; set; }

    public bool AutoExpand { get; set; }

    public Range FormulaSource { get; set; }

    #endregion Public Properties

    #region Public Methods

    public override string ToString()
    {
      // Display text falls back from Name to the first 100 characters of the MDX, so a
      // 250-character query shows only its first 100. It is an empty string when both are missing.
      if (!string.IsNullOrEmpty(Name))
      {
        return Name;
      }
      if (MDX != null)
      {
        string mdx = MDX.Value;
        if (!string.IsNullOrEmpty(mdx))
        {
          return mdx.Substring(0, System.Math.Min(100, mdx.Length));
        }
      }
      return "";
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("flexset");
      writer.WriteElementString("name", Name);
      if (MDX != null)
      {
        MDX.WriteXml(writer, "mdx");
      }
      // Written with BoolToString, and ReadXml reads it back with IsTrue.
      writer.WriteElementString("autoexpand", BoolToString(AutoExpand));

      if (FormulaSource != null)
      {
        writer.WriteStartElement("formulasource");
        Workbook.WriteRangeElement(writer, FormulaSource, false);
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "flexset")
      {
        throw new System.Exception("Unexpected Node");
      }
      // Captured before the attribute walk, because IsEmptyElement is false on an attribute node.
      var isEmptyElement = reader.IsEmptyElement;

      while (reader.MoveToNextAttribute())
      {
      }

      if (isEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();
      do
      {
        switch (reader.LocalName)
        {
          case "flexset":
            reader.Read();
            return;
          case "name":
            Name = reader.ReadElementContentAsString();
            break;
          case "autoexpand":
            AutoExpand = IsTrue(reader.ReadElementContentAsString());
            break;
          case "formulasource":
            reader.Read(); // step past the element name.
            FormulaSource = ReadUnknownElement(reader) as Range;
            reader.Read();
            break;
          default:
            // Any other element goes through ReadUnknownElement, and only an IVariable named mdx
            // is kept. The as-cast leaves MDX null if that variable is not an IVariable<string>.
            IVariable var = ReadUnknownElement(reader) as IVariable;
            if (var != null)
            {
              if (var.Name == "mdx")
              {
                MDX = var as IVariable<string>;
              }
            }
            break;
        }
      }
      while (true); // eat everything up to the next closing tag.
    }

    #endregion Public Methods
  }


  public class FlexSetCollection : SerialisableObjectCollection<FlexSet>
  {
    #region Public Constructors

    public FlexSetCollection() : base("flexsets")
    {
    }

    #endregion Public Constructors

    #region Flex Set

    public void RemoveInvalidSets()
    {
      // Sets with no formula source are kept, and the substring test runs on the upper-cased
      // formula, so any letter case matches.
      RemoveAll(set => (set.FormulaSource != null && (!set.FormulaSource.IsValid || !set.FormulaSource.Formula.ToUpper().Contains("XL3FLEXREPORTSET"))));
    }

    public FlexSet this[string Name]
    {
      get
      {
        return this.FirstOrDefault(fp => (fp.FormulaSource == null || (fp.FormulaSource != null && fp.FormulaSource.IsValid)) && fp.Name == Name);
      }
    }

    public bool Contains(string Name)
    {
      return this[Name] != null;
    }

    public FlexSet this[Range FormulaSource]
    {
      get
      {
        return this.FirstOrDefault(fp => fp.FormulaSource != null && fp.FormulaSource.IsValid && fp.FormulaSource.Location == FormulaSource.Location);
      }
    }

    public bool Contains(Range FormulaSource)
    {
      return this[FormulaSource] != null;
    }

    public FlexSet this[int? lastOrder]
    {
      get
      {
        // A null position returns the first set, or null when the collection is empty. A position
        // at or beyond Count returns null: with 3 sets, 2 returns the third set and 3 returns
        // null.
        if (lastOrder != null)
        {
          if (Count > lastOrder.Value)
          {
            return base[lastOrder.Value];
          }
          return null;
        }
        return this.FirstOrDefault();
      }
    }

    #endregion Flex Set
  }
}
