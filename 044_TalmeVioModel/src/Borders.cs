/*
 * Holds the four edge borders of a cell format as one group. Callers can read each edge by
 * position, set colour, weight or style on every edge at once, compare and copy groups, and write
 * or read them as a "borders" XML element. Edges live in a fixed four-slot array indexed by the
 * BorderPositions value. The static helpers work only through the IBorders interface, so they
 * accept any implementation, and the instance overloads pass this. XML output and enumeration both
 * visit edges in the order top, right, bottom, left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
  public class Borders : SerialisableObject, IBorders
  {
    /// <summary>
    /// The numeric values Top=0 to Left=3 double as indexes into _borders, so reordering these
    /// members changes which edge each slot holds.
    /// </summary>
    public enum BorderPositions
    {
      Top, Right, Bottom, Left,
      All
    }

    /// <summary>
    /// Written to XML as the integer value, so inserting or reordering members changes how existing
    /// files read back.
    /// </summary>
    public enum BorderStyles
    {
      None,
      Solid,
      Dotted,
      Dashed,
      Double,
      Unset,
      DashDotDot
    }

    /// <summary>
    /// Also stored as its integer value, so member order must stay fixed.
    /// </summary>
    public enum BorderWeights
    {
      Hairline,
      Thin,
      Medium,
      Thick
    }

    /// <summary>
    /// One Border per edge, all created in the constructor, so indexing a position from Top to Left
    /// never returns null.
    /// </summary>
    Border[] _borders;

    #region Constructors
    public Borders()
    {
      _borders = new Border[4];
      for (int i = 0; i < _borders.Length; i++)
        _borders[i] = new Border();
    }
    #endregion

    #region Properties

    public IBorder this[BorderPositions border]
    {
      get { return _borders[(int)border]; }
    }

    /// <summary>
    /// Uses the top edge as the reference and checks left, bottom and right against it with
    /// Border.Matches; &amp;&amp; stops at the first mismatch.
    /// </summary>
    public static bool AllEdgesMatch(IBorders borders)
    {
      IBorder first = borders[BorderPositions.Top];
      return Border.Matches(first, borders[BorderPositions.Left])  &&
             Border.Matches(first, borders[BorderPositions.Bottom])  &&
             Border.Matches(first, borders[BorderPositions.Right]);
    }

    public bool AllEdgesMatch()
    {
      return AllEdgesMatch(this);
    }

    /// <summary>
    /// Compares two groups position by position and is true only when each of the four edges
    /// matches its counterpart.
    /// </summary>
    public static bool Matches(IBorders one, IBorders other)
    {
      return Border.Matches(one[BorderPositions.Top], other[BorderPositions.Top]) &&
             Border.Matches(one[BorderPositions.Left], other[BorderPositions.Left]) &&
             Border.Matches(one[BorderPositions.Bottom], other[BorderPositions.Bottom]) &&
             Border.Matches(one[BorderPositions.Right], other[BorderPositions.Right]);
    }

    public bool Matches(IBorders other)
    {
      return Matches(this, other);
    }
    
    /// <summary>
    /// Write-only: assigning applies the same colour to all four edges.
    /// </summary>
    public Color Color
    {
      set { for (int i = 0; i < _borders.Length; ++i) _borders[i].Color = value; }
    }

    public BorderWeights Weight
    {
      set { for (int i = 0; i < _borders.Length; ++i) _borders[i].Weight = value; }
    }

    public BorderStyles Style
    {
      set { for (int i = 0; i < _borders.Length; ++i) _borders[i].Style = value; }
    }

    public int ColorOle
    {
      set { for (int i = 0; i < _borders.Length; ++i) _borders[i].ColorOle = value; }
    }
    #endregion

    #region Public Methods

    public void CopyFrom(IBorders src)
    {
      CopyFrom(src, this);
    }

    /// <summary>
    /// Copies each edge through Border.CopyFrom into the matching position of dest, so dest keeps
    /// its own Border objects.
    /// </summary>
    public static void CopyFrom(IBorders src, IBorders dest)
    {
      Border.CopyFrom(src[BorderPositions.Top],   dest[BorderPositions.Top]);
      Border.CopyFrom(src[BorderPositions.Right],   dest[BorderPositions.Right]);
      Border.CopyFrom(src[BorderPositions.Bottom],  dest[BorderPositions.Bottom]);
      Border.CopyFrom(src[BorderPositions.Left],  dest[BorderPositions.Left]);
    }

    public void Clear()
    {
      Clear(this);
    }

    /// <summary>
    /// Visits the edges through the IBorders enumerator, so it clears whatever edges that
    /// enumerator yields.
    /// </summary>
    public static void Clear(IBorders borders)
    {
      foreach (IBorder b in borders)
        Border.Clear(b);
    }

    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("borders");

      WriteBorderElement(writer, this[BorderPositions.Top], "top");
      WriteBorderElement(writer, this[BorderPositions.Right], "right");
      WriteBorderElement(writer, this[BorderPositions.Bottom], "bottom");
      WriteBorderElement(writer, this[BorderPositions.Left], "left");

      writer.WriteEndElement();
    }

    private void WriteBorderElement(System.Xml.XmlWriter writer, IBorder border, string name)
    {
      writer.WriteStartElement(name);
      // Colour is written as an OLE integer through CellFormat.ToOle; weight and style are written
      // as their enum integers.
      writer.WriteAttributeString("color", CellFormat.ToOle(border.Color).ToString());
      writer.WriteAttributeString("weight", Convert.ToInt32(border.Weight).ToString());
      writer.WriteAttributeString("style", Convert.ToInt32(border.Style).ToString());
      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      // Must start on the borders start tag; an empty element is consumed and leaves every edge
      // unchanged.
      if (reader.LocalName != "borders") throw new Exception("Unexpected Node");

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();

      // Loops until it reaches the closing borders tag and steps past it; unknown children are
      // skipped whole with Skip.
      while (true)
      {
        switch (reader.LocalName)
        {
          case "borders":
            reader.Read();
            return;

          case "top":
            ReadBorderElement(reader, this[BorderPositions.Top]);
            break;

          case "right":
            ReadBorderElement(reader, this[BorderPositions.Right]);
            break;

          case "bottom":
            ReadBorderElement(reader, this[BorderPositions.Bottom]);
            break;

          case "left":
            ReadBorderElement(reader, this[BorderPositions.Left]);
            break;

          default:
            reader.Skip();
            break;
        }
      }
    }

    private void ReadBorderElement(System.Xml.XmlReader reader, IBorder border)
    {
      // Walks the edge element's attributes in any order; a missing attribute leaves that property
      // as it was.
      while (reader.MoveToNextAttribute())
      {
        switch(reader.Name)
        {
          case "color":
            string colorStr = reader.Value;
            // An empty color attribute is passed to FromOle as -1.
            border.Color = CellFormat.FromOle(string.IsNullOrEmpty(colorStr) ? -1 : Convert.ToInt32(colorStr));
            break;

          case "weight":
            border.Weight = (BorderWeights)(Convert.ToInt32(reader.Value));
            break;

          case "style":
            border.Style = (BorderStyles)(Convert.ToInt32(reader.Value));
            break;

          default: break;
        }
      }
      // Moves from the last attribute to the next node, past the edge element, so the element is
      // expected to have no children.
      reader.Read();
    }

    #endregion

    #region IEnumerable<IBorder> Members

    /// <summary>
    /// Yields in the same top, right, bottom, left order that WriteXml uses.
    /// </summary>
    public IEnumerator<IBorder> GetEnumerator()
    {
      yield return this[BorderPositions.Top];
      yield return this[BorderPositions.Right];
      yield return this[BorderPositions.Bottom];
      yield return this[BorderPositions.Left];
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion
  }
}
