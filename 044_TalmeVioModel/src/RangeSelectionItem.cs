/*
 * Represents a custom selection whose members come from a worksheet range. It either holds a live
 * Range or keeps the address, sheet, name and scope values that ReadXml restores. When Range is
 * set, the properties read from it and fall back to "#REF!", null or workbook scope if it is
 * invalid. With no Range, they return the stored fields. GetMembers turns each cell of the range
 * into a member string: it takes the grid's member information first, then a query formula, then
 * the raw cell value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using System.Xml;

namespace TalmeVio.Model
{
    public class RangeSelectionItem : CustomSelectionItem, IRangeContainer
    {
        #region Properties

        public string Address
        {
            get
            {
                if (Range == null)
                {
                    // Without a live Range this is the address read from XML, and "#REF!" is
                    // returned if none was read.
                    return m_strAddress != null ? m_strAddress : "#REF!";
                }
                else
                {
                    return Range.IsValid ? Range.AddressForFormula : "#REF!";
                }
            }
        }

        public string WorksheetName
        {
            get
            {
                if (Range != null)
                {
                    return Range.Worksheet.Name;
                }

                return m_strWorksheetName;
            }
        }

        public string RangeName
        {
            get
            {
                // An invalid live range gives null, which makes WriteXml leave out the name and
                // scope elements.
                return Range == null ? m_strRangeName : Range.IsValid ? Range.Name : null;
            }
        }

        public Name.Scopes RangeNameScope
        {
            get
            {
                // An invalid live range falls back to workbook scope.
                return Range == null ? m_RangeNameScope : Range.IsValid ? Range.NameScope : Name.Scopes.Workbook;
            }
        }

        public Range Range { get; set; }

        #endregion

        #region Construction

        public RangeSelectionItem() { }

        public RangeSelectionItem(Range oTarget)
        {
            Range = oTarget;
        }

        public bool RangeIsOK
        {
            get
            {
                return Range != null && Range.IsValid;
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("customselectionitem");
            writer.WriteAttributeString("type", "rangeselectionitem");

            // An absent or invalid range writes only the element and its type attribute. Reading
            // that back leaves every field null, so Address then reports "#REF!".
            if (RangeIsOK)
            {
                writer.WriteElementString("address", Address);
                writer.WriteElementString("worksheetname", Range.Worksheet.Name);
                if (!string.IsNullOrEmpty(RangeName))
                {
                    writer.WriteElementString("rangename", RangeName);
                    // The scope is written as the enum's integer value, and ReadXml casts it back.
                    writer.WriteElementString("rangenamescope", ((int)RangeNameScope).ToString());
                }
            }

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // The reader must be positioned on this item's start element.
            if (reader.LocalName != "customselectionitem")
            { throw new Exception("Unexpected Node"); }

            if (reader.IsEmptyElement)
            {
                reader.Read();  // Just read the end tag.
                return;
            }

            reader.Read();

            // The loop ends only at the closing customselectionitem tag. Each ReadElementContentAs
            // call moves past its element, and unknown elements are skipped whole.
            while (true)
            {
                // Parse the top level.
                switch (reader.LocalName)
                {
                    // Element closing.
                    case "customselectionitem":
                        reader.Read();
                        return;

                    case "address":
                        // These fields only take effect while Range is null, because the
                        // properties prefer the live Range.
                        m_strAddress = reader.ReadElementContentAsString();
                        break;

                    case "worksheetname":
                        m_strWorksheetName = reader.ReadElementContentAsString();
                        break;

                    case "rangename":
                        m_strRangeName = reader.ReadElementContentAsString();
                        break;

                    case "rangenamescope":
                        m_RangeNameScope = (Name.Scopes)reader.ReadElementContentAsInt();
                        break;

                    default:
                        reader.Skip();
                        break;
                };
            }
        }

        #endregion

        #region Methods

        public override IList<string> GetMembers()
        {
            var memberList = new List<string>();
            if (RangeIsOK)
            {
                // Ranges of 100 or more cells are clipped to the worksheet's used range. The
                // result can be null when they do not overlap, and then no members are added.
                var range = Range.Count < 100 ? Range : Range.Intersect(Range.Worksheet.UsedRange);
                if (range != null)
                {
                    var sheetname = range.Worksheet.Name;
                    var wb = range.Worksheet.Workbook;

                    var values = range.Value;
                    // A single-cell range may return a scalar Value. Wrapping it in a 1x1 array
                    // lets the same loop handle both cases.
                    if (values is not object[,]) values = new object[,] { { values } };
                    var value = values as object[,];
                    var ylower = value.GetLowerBound(0); var yupper = value.GetUpperBound(0);
                    var xlower = value.GetLowerBound(1); var xupper = value.GetUpperBound(1);
                    var loc = range.Location;
                    var grids = range.Worksheet.Grids;

                    for (int i = ylower; i <= yupper; ++i)
                    {
                        for (int j = xlower; j <= xupper; ++j)
                        {
                            // The array bounds need not start at zero, so the offset from the
                            // lower bound maps back to sheet coordinates. With lower bounds 1 and
                            // Location (3,5), element [1,2] becomes cell X=3+2-1=4, Y=5+1-1=5.
                            var cell = new System.Drawing.Point(loc.X + j - xlower, loc.Y + i - ylower);
                            MemberInfo member;
                            string formula;
                            var grid = grids.Find(grid => grid.Intersects(cell));
                            var val = value[i, j];
                            // A grid member of type Member is used first. The formula lookup is
                            // tried only when the workbook enables RangeSelectionsCheckFormulae.
                            if (grid is not null && grid.GetMemberInfo(cell, out member) && member.MemberType == MemberInfo.MemberTypes.Member)
                            {
                                //Get the selected member to return
                                memberList.Add(member.UniqueName);
                            }
                            //Else if there is an associated query look there for the formula
                            //Get the formula for a cell if possible that might point to a selection item
                            else if (wb.RangeSelectionsCheckFormulae && wb.QueryClient.TryGetFormulaMember(sheetname, cell, val, out formula, null))
                            { memberList.Add(formula); } //cell value
                            else if (val != null)
                            {
                                //Have not been able to find a link. return empty string if it is an empty string.
                                if (!((val.GetType() == typeof(string)) && (string.IsNullOrEmpty((string)val))))
                                {
                                    // Null cells and empty strings add nothing, so the list can be
                                    // shorter than the number of cells.
                                    memberList.Add(val.ToString());
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // An invalid or missing range yields a single "#REF!" entry rather than an empty
                // list.
                memberList.Add("#REF!");
            }
            return memberList;
        }

        public override Report Report
        {
            get
            {
                // A range selection has no report of its own.
                return null;
            }
        }

        public override string GetCaption()
        {
            return Address;
        }

        public override string ToString()
        {
            return GetCaption();
        }

        public override CustomSelectionItem Clone()
        {
            // The copy shares the same Range object and the address, sheet and name values read
            // from XML.
            var clone = new RangeSelectionItem(Range);
            clone.m_strAddress = m_strAddress;
            clone.m_strWorksheetName = m_strWorksheetName;
            clone.m_strRangeName = m_strRangeName;
            clone.m_RangeNameScope = m_RangeNameScope;
            return clone;
        }
        #endregion

        #region Private Vars
        /// <summary>
        /// The values read from XML, used as fallbacks when Range is null and copied by Clone.
        /// </summary>
        string m_strAddress;
        string m_strWorksheetName;
        string m_strRangeName;
        Name.Scopes m_RangeNameScope;
        #endregion
    }
}
