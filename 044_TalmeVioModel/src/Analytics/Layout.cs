/*
 * Saves, reads and walks the tree that arranges an analytics sheet's controls. A layout owns
 * panels; each panel holds a control, a nested layout or nothing, and GetPanels flattens nested
 * layouts into one sequence. When saved, a panel keeps only its control's Guid, or writes its
 * nested layout inline as a child element. After a whole book has been read, AttachReadObjects
 * must be called with its workbook to swap those Guids for the workbook's control objects. Until
 * then, Controls and FindControl see no read controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Analytics
{
    /// <summary>
    /// How a sheet of an analytics book arranges its controls: a tree of panels, each holding one
    /// control or a further layout. Only the controls' Guids are saved; AttachReadObjects finds
    /// the controls in the book's workbook once it has been read.
    /// </summary>
    public abstract class Layout : SerialisableObject, IGuidObject
    {
        protected Layout()
        {
            // Each new layout gets its own identity; ReadXml overwrites it with the saved one when
            // the element carries a guid attribute.
            Guid = Guid.NewGuid();
        }

        public Guid Guid { get; private set; }

        public TaskPaneModes TaskPaneMode { get; set; }

        protected abstract string XmlName { get; }

        /// <summary>
        /// The layout's own panels, nested layouts not opened.
        /// </summary>
        protected abstract IEnumerable<LayoutPanel> OwnPanels { get; }

        /// <summary>
        /// Every panel that holds a control (or nothing), nested layouts opened in order.
        /// </summary>
        public IEnumerable<LayoutPanel> GetPanels()
        {
            // Nested layouts are replaced by their own panels rather than yielded. A layout whose
            // panel holds a split of two plain panels therefore gives those two, never the panel
            // holding the split.
            foreach (var panel in OwnPanels)
            {
                if (panel.Control is Layout nested)
                {
                    foreach (var inner in nested.GetPanels())
                        yield return inner;
                }
                else
                {
                    yield return panel;
                }
            }
        }

        /// <summary>
        /// The controls of every panel, in panel order; an empty panel gives null.
        /// </summary>
        public IEnumerable<IGuidObject> Controls => GetPanels().Select(p => p.Control);

        public IGuidObject FindControl(Guid guid)
        {
            // Empty panels give null controls, so these are skipped before comparing Guids. Before
            // AttachReadObjects has run, read panels have no controls and nothing is found.
            return Controls.FirstOrDefault(c => c != null && c.Guid == guid);
        }

        public void AttachReadObjects(Workbook workbook)
        {
            // Only the layout's own panels are visited; each panel passes the call on to any
            // nested layout it holds, so the whole tree is bound.
            foreach (var panel in OwnPanels)
                panel.AttachReadObjects(workbook);
        }

        /// <summary>
        /// Creates the layout saved under the given element name, or null.
        /// </summary>
        public static Layout Create(string xmlName)
        {
            // Unknown names give null, which lets callers skip elements that are not layouts.
            switch (xmlName)
            {
                case "singlepanellayout": return new SinglePanelLayout();
                case "splitpanellayout": return new SplitPanelLayout();
                default: return null;
            }
        }

        protected virtual void WriteAttributes(XmlWriter writer) { }

        protected virtual void ReadAttribute(string name, string value) { }

        public override void WriteXml(XmlWriter writer)
        {
            // The subclass attributes must be written before any panel element, because attributes
            // cannot follow child content.
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("taskpanemode", TaskPaneMode.ToString());
            WriteAttributes(writer);
            foreach (var panel in OwnPanels)
                panel.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // The reader must be on this layout's start element; after the attribute loop it sits
            // on an attribute, and the Read below moves it past the start tag.
            if (reader.LocalName != XmlName) throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "guid": Guid = new Guid(reader.Value); break;
                    case "taskpanemode": TaskPaneMode = reader.Value.ParseEnum<TaskPaneModes>(); break;
                    default: ReadAttribute(reader.Name, reader.Value); break;
                }
            reader.Read();
            // A self-closing element has no panels, and SetReadPanels is not called. A
            // single-panel layout then keeps its fresh empty panel, and a split layout keeps its
            // current list.
            if (isEmpty) return;
            var panels = new List<LayoutPanel>();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Only panel and sizedpanel elements become panels; the element name decides
                // whether a Percentage can be read. Any other node, including whitespace, is
                // skipped so the loop always advances.
                if (reader.NodeType == XmlNodeType.Element && (reader.LocalName == "panel" || reader.LocalName == "sizedpanel"))
                {
                    var panel = reader.LocalName == "panel" ? new LayoutPanel() : new LayoutPanelWithSize();
                    panel.ReadXml(reader);
                    panels.Add(panel);
                }
                else
                {
                    reader.Skip();
                }
            }
            // This steps past the layout's end tag, leaving the reader on the following node for
            // the caller.
            reader.Read();
            SetReadPanels(panels);
        }

        protected abstract void SetReadPanels(List<LayoutPanel> panels);
    }

    /// <summary>
    /// A layout of one panel filling the sheet.
    /// </summary>
    public class SinglePanelLayout : Layout
    {
        public SinglePanelLayout()
        {
            Panel = new LayoutPanel();
        }

        public LayoutPanel Panel { get; private set; }

        protected override string XmlName => "singlepanellayout";

        protected override IEnumerable<LayoutPanel> OwnPanels => new[] { Panel };

        protected override void SetReadPanels(List<LayoutPanel> panels)
        {
            // Only the first read panel is kept. With none read, the default empty panel stays.
            if (panels.Count > 0)
                Panel = panels[0];
        }
    }

    /// <summary>
    /// A layout that splits the sheet into panels side by side (Horizontal) or stacked
    /// (Vertical), each taking a percentage of the space.
    /// </summary>
    public class SplitPanelLayout : Layout
    {
        public SplitPanelLayout()
        {
            Panels = new List<LayoutPanel>();
            SplitOrientation = Directions.Horizontal;
        }

        /// <summary>
        /// No panel is made smaller than this percentage.
        /// </summary>
        public float MinimumPercentage => 10f;

        public List<LayoutPanel> Panels { get; private set; }

        public Directions SplitOrientation { get; set; }

        protected override string XmlName => "splitpanellayout";

        protected override IEnumerable<LayoutPanel> OwnPanels => Panels;

        /// <summary>
        /// Scales the sized panels' percentages so that they add up to 100.
        /// </summary>
        public void RedistributePercentages()
        {
            // Panels without a size are ignored. For example, sized panels of 30 and 20 make a
            // total of 50 and become 60 and 40.
            var sized = Panels.OfType<LayoutPanelWithSize>().ToList();
            float total = sized.Sum(p => p.Percentage);
            foreach (var panel in sized)
                panel.Percentage = total > 0 ? panel.Percentage * 100f / total : 100f / sized.Count;
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("orientation", SplitOrientation.ToString());
        }

        protected override void ReadAttribute(string name, string value)
        {
            if (name == "orientation")
                SplitOrientation = value.ParseEnum<Directions>();
        }

        protected override void SetReadPanels(List<LayoutPanel> panels)
        {
            // The read panels replace the current list, and the list object stays the same.
            Panels.Clear();
            Panels.AddRange(panels);
        }
    }

    /// <summary>
    /// One panel of a layout, holding a control or a nested layout.
    /// </summary>
    public class LayoutPanel : SerialisableObject
    {
        /// <summary>
        /// This holds the control's Guid from ReadXml until AttachReadObjects finds the control; it
        /// stays empty when the element had no control attribute.
        /// </summary>
        private Guid _controlGuid;

        public IGuidObject Control { get; set; }

        protected virtual string XmlName => "panel";

        protected virtual void WriteAttributes(XmlWriter writer) { }

        protected virtual void ReadAttribute(string name, string value) { }

        internal void AttachReadObjects(Workbook workbook)
        {
            // A nested layout is bound through its own panels. A panel that already has a control,
            // or never had a Guid read, is left as it is.
            if (Control is Layout nested)
            {
                nested.AttachReadObjects(workbook);
            }
            else if (Control == null && _controlGuid != Guid.Empty)
            {
                // The workbook's collections are searched in this order and the first match wins.
                // A Guid found in none leaves Control null.
                Control = (IGuidObject)workbook.FindGrid(_controlGuid)
                    ?? (IGuidObject)workbook.FindTable(_controlGuid)
                    ?? (IGuidObject)workbook.FindDimensionSlicer(_controlGuid)
                    ?? (IGuidObject)workbook.FindSmallMultipleChart(_controlGuid)
                    ?? (IGuidObject)workbook.FindTreemap(_controlGuid)
                    ?? workbook.FindMap(_controlGuid);
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(XmlName);
            WriteAttributes(writer);
            // A nested layout is written as a child element; a plain control is written as the
            // control attribute. An empty panel writes neither.
            if (Control is Layout nested)
                nested.WriteXml(writer);
            else if (Control != null)
                writer.WriteAttributeString("control", Control.Guid.ToString());
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != XmlName) throw new Exception("Unexpected Node");
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                if (reader.Name == "control")
                    _controlGuid = new Guid(reader.Value);
                else
                    ReadAttribute(reader.Name, reader.Value);
            reader.Read();
            if (isEmpty) return;
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // A child element named like a layout becomes this panel's nested layout. If
                // several are present, the last one read replaces the earlier ones.
                var nested = reader.NodeType == XmlNodeType.Element ? Layout.Create(reader.LocalName) : null;
                if (nested != null)
                {
                    nested.ReadXml(reader);
                    Control = nested;
                }
                else
                {
                    reader.Skip();
                }
            }
            reader.Read();
        }
    }

    /// <summary>
    /// A panel of a split layout, taking Percentage of the layout's width or height.
    /// </summary>
    public class LayoutPanelWithSize : LayoutPanel
    {
        public LayoutPanelWithSize() { }

        public LayoutPanelWithSize(float percentage)
        {
            Percentage = percentage;
        }

        public float Percentage { get; set; }

        protected override string XmlName => "sizedpanel";

        protected override void WriteAttributes(XmlWriter writer)
        {
            // The invariant culture keeps the decimal point fixed, so 33.5 is saved as "33.5" on
            // every machine and reads back the same wherever it is parsed.
            writer.WriteAttributeString("percentage", Percentage.ToString(CultureInfo.InvariantCulture));
        }

        protected override void ReadAttribute(string name, string value)
        {
            if (name == "percentage")
                Percentage = float.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
