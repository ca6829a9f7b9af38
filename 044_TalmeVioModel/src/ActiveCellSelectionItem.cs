/*
 * Exposes one grid's active member for one hierarchy as a selection item, found through the
 * workbook by the grid's Guid. Only the workbook, the Guid and the hierarchy name are stored, so
 * Grid, Report, GetMembers and GetCaption look the grid up again on each call. When the grid is
 * gone they return null, an empty list or a placeholder caption. WriteXml and ReadXml round-trip
 * the Guid and hierarchy name but not the workbook.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Model
{
    /// <summary>
    /// Custom selection item that holds the currently selected Grids SRC tuple in SRC order
    /// </summary>
    public class ActiveCellSelectionItem: CustomSelectionItem
    {
        /// <summary>
        /// ReadXml never sets the workbook, so it must come from a public constructor or from
        /// Clone, or Grid will fail.
        /// </summary>
        Workbook _book;
        Guid _gridGuid;
        string _hierarchyUniqueName;

        /// <summary>
        /// Private constructor as our calls to create are through other constructor!
        /// </summary>
        ActiveCellSelectionItem()
            : base()
        {
        }

        public ActiveCellSelectionItem(Workbook book)
            : this(book, null, null)
        {
        }

        public ActiveCellSelectionItem(Workbook book, Grid grid, string hierarchyUniqueName)
            : base()
        {
            _book = book;
            // A null grid is accepted and leaves _gridGuid unassigned.
            if(grid != null)
                _gridGuid = grid.Guid;
            _hierarchyUniqueName = hierarchyUniqueName;
        }

        public Guid SrcGrid
        {
            get { return _gridGuid; }
        }

        public Grid Grid
        {
            get { return _book.FindGrid(_gridGuid); }
        }

        public override Report Report
        {
            get { return this.Grid?.Report; }
        }

        public string HierarchyUniqueName
        {
            get { return _hierarchyUniqueName; }
        }

        /// <summary>
        /// Returns at most one member: the grid's active member for _hierarchyUniqueName. The list
        /// is empty when the grid cannot be found or has no entry for that hierarchy.
        /// </summary>
        public override IList<string> GetMembers()
        {
            List<string> output = new List<string>();
            Grid g = this.Grid;
            if (g != null)
            {
                if(g.ActiveMembers.ContainsKey(_hierarchyUniqueName))
                    output.Add(g.ActiveMembers[_hierarchyUniqueName]);
            }
            return output;
        }

        public override string ToString()
        {
            return GetCaption();
        }

        public override string GetCaption()
        {
            var grid = Grid;
            // Placeholder caption used when the Guid no longer resolves to a grid.
            if (grid == null)
                return "#GRID";
            return string.Format(TextResources.GetString("slicerActiveCell"), grid.Caption);
        }

        /// <summary>
        /// Goes through the private constructor, so the copy shares the same Workbook reference.
        /// </summary>
        public override CustomSelectionItem Clone()
        {
            return new ActiveCellSelectionItem()
            {
                _book = _book,
                _gridGuid = _gridGuid,
                _hierarchyUniqueName = _hierarchyUniqueName,
            };
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("customselectionitem");
            writer.WriteAttributeString("type", "activeslicerselectionitem");
            writer.WriteElementString("grid", _gridGuid.ToString());
            writer.WriteElementString("dimension", _hierarchyUniqueName);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "customselectionitem")
                throw new Exception("Unexpected Node");

            // An empty element has no children, so it is consumed and the current field values are
            // kept.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    // The outer end tag finishes the read and is consumed, leaving the reader on
                    // the next node.
                    case "customselectionitem":
                        reader.Read();
                        return;
                    case "grid":
                        // ReadElementContentAsString already moves past the element, so continue
                        // bypasses the Skip below. Malformed Guid text throws FormatException.
                        _gridGuid = new Guid(reader.ReadElementContentAsString());
                        continue;
                    case "dimension":
                        _hierarchyUniqueName = reader.ReadElementContentAsString();
                        continue;
                }
                reader.Skip();
            }
        }
    }
}
