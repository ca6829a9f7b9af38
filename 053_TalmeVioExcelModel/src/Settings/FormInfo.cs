/*
 * Reads and writes saved form layouts as XML. A forminfo element holds one form element per
 * layout, and each form element holds control elements. FormInfo owns a dictionary of
 * PersistedFormInfo keyed by name, and each PersistedFormInfo owns a dictionary of
 * PersistedControlInfo keyed by control name. Writing walks those dictionaries; reading rebuilds
 * them and skips any child element it does not recognise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.Model.Settings
{
    /// <summary>
    /// Saved window layouts of the add-in's forms, keyed by the form's full type name; kept in the
    /// user settings under "forminfo".
    /// </summary>
    public class FormInfo : SerialisableObject
    {
        /// <summary>
        /// On read, each key comes from the form's name attribute. WriteXml writes only the values,
        /// so a key survives a round trip only through the form's Name.
        /// </summary>
        public Dictionary<string, PersistedFormInfo> Forms { get; } = new Dictionary<string, PersistedFormInfo>();

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("forminfo");
            foreach (var form in Forms.Values)
                form.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // Cleared first, so reading replaces what was held rather than merging with it.
            Forms.Clear();
            // A self-closed forminfo has no end tag, so a single Read steps past it; the
            // ReadStartElement and ReadEndElement pair is used only otherwise.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            reader.MoveToContent();
            // MoveToContent skips whitespace and comments, so the loop runs once per child element
            // and stops at the end tag.
            while (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.LocalName == "form")
                {
                    var form = new PersistedFormInfo();
                    form.ReadXml(reader);
                    // A form without a name attribute is read but dropped. When a name repeats,
                    // the last form read wins.
                    if (form.Name != null)
                        Forms[form.Name] = form;
                }
                else
                    reader.Skip();
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }
    }

    /// <summary>Bounds, window state and version of one form, with the states of its persistable controls.</summary>
    public class PersistedFormInfo
    {
        private readonly Dictionary<string, PersistedControlInfo> _controls = new Dictionary<string, PersistedControlInfo>();

        public string Name { get; set; }
        public Version Version { get; set; }
        public Rectangle WindowBounds { get; set; }
        public int WindowState { get; set; }

        /// <summary>
        /// Looks the entry up by control.Name, so controls sharing a name share one entry. Returns
        /// null when nothing was saved for that name.
        /// </summary>
        public PersistedControlInfo GetPersistedStateForControl(Control control)
        {
            PersistedControlInfo info;
            return _controls.TryGetValue(control.Name, out info) ? info : null;
        }

        public void SetPersistedStateForControl(Control control, PersistedControlInfo info)
        {
            _controls[control.Name] = info;
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("form");
            writer.WriteAttributeString("name", Name);
            if (Version != null)
                writer.WriteAttributeString("version", Version.ToString());
            writer.WriteAttributeString("bounds", WindowBounds.ToXmlString());
            // The state is written with the invariant culture, matching the parse in ReadXml.
            writer.WriteAttributeString("state", WindowState.ToString(CultureInfo.InvariantCulture));
            foreach (var control in _controls.Values)
                control.WriteXml(writer);
            writer.WriteEndElement();
        }

        public void ReadXml(XmlReader reader)
        {
            // Attributes are read while the reader is still on the start tag, before
            // ReadStartElement moves past it. A malformed version string throws from the Version
            // constructor, and a missing state reads as 0.
            Name = reader.GetAttribute("name");
            var version = reader.GetAttribute("version");
            Version = version == null ? null : new Version(version);
            var bounds = reader.GetAttribute("bounds");
            if (bounds != null)
                WindowBounds = bounds.RectangleFromXmlString();
            WindowState = int.Parse(reader.GetAttribute("state") ?? "0", CultureInfo.InvariantCulture);
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.LocalName == "control")
                {
                    var control = new PersistedControlInfo(reader.GetAttribute("name"));
                    control.ReadXml(reader);
                    // When a control name repeats, the last control read replaces the earlier one.
                    _controls[control.Name] = control;
                }
                else
                    reader.Skip();
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }
    }

    /// <summary>The persisted state of one control, stored by the control's name.</summary>
    public class PersistedControlInfo
    {
        public PersistedControlInfo(Control control) : this(control.Name)
        {
        }

        internal PersistedControlInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public Version Version { get; set; }

        internal void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("control");
            writer.WriteAttributeString("name", Name);
            if (Version != null)
                writer.WriteAttributeString("version", Version.ToString());
            writer.WriteEndElement();
        }

        internal void ReadXml(XmlReader reader)
        {
            var version = reader.GetAttribute("version");
            Version = version == null ? null : new Version(version);
            // Skip consumes the whole control element, children included, so only the version
            // attribute is kept.
            reader.Skip();
        }
    }
}
