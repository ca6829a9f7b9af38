/*
 * Describes a button exported from a sheet: a caption and an optional TM1 action button, read from
 * "text" and "TM1ActionButton" child elements, with no XML attributes. ExecuteScript and
 * Recalculate are derived from the action button's flags. WebButtonCollection groups buttons under
 * a "buttons" element.
 */
using TalmeVio.Collections;
using TalmeVio.Model;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    public class WebButton: ExportedExcelControl
    {
        private string _text;

        public WebButton()
            : base("button")
        {
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public TalmeVio.Model.TM1.ActionButton TM1ActionButton { get; set; }

        public bool ExecuteScript { get { return TM1ActionButton?.DoRunTI == true; } }
        /// <summary>
        /// True if the action button only recalculates, or has a pre-recalculation mode other than
        /// None. With no action button, this and ExecuteScript are both false.
        /// </summary>
        public bool Recalculate { get { return TM1ActionButton?.DoReCalcOnly == true || (TM1ActionButton?.PreRecalcMode ?? TalmeVio.Model.TM1.ActionButton.RecalcModes.None) != TalmeVio.Model.TM1.ActionButton.RecalcModes.None; } }

        public TalmeVio.Model.DataModel.ExecutionInformation ExecutionInfo { get; set; }

        protected override void ReadXmlAttribute(System.Xml.XmlReader reader)
        {
            //No attributes on button
        }

        protected override void ReadXmlElement(XmlReader reader)
        {
            switch (reader.LocalName)
            {
                case "text": Text = reader.ReadElementContentAsString(); break;
                case "TM1ActionButton": 
                    // A fresh ActionButton is created for each element, so a second
                    // "TM1ActionButton" element replaces the first.
                    TM1ActionButton = new TalmeVio.Model.TM1.ActionButton();
                    ((SerialisableObject)TM1ActionButton).ReadXml(reader);
                    break;
                // Unknown child elements are skipped whole, so the reader always moves past them.
                default:
                    reader.Skip();
                    break;
            }
        }

        protected override void WriteXmlAttributes(XmlWriter writer)
        {
            //No attributes on button
        }

        protected override void WriteXmlElements(XmlWriter writer)
        {
            // The caption is always written. The action button is written only when it is
            // non-null, through the null-conditional call.
            writer.WriteElementString("text", Text);
            ((SerialisableObject)TM1ActionButton)?.WriteXml(writer);
        }
    }

    public class WebButtonCollection : ExportedExcelControlCollection<WebButton>
    {
        public WebButtonCollection()
            : base("buttons")
        {
        }
    }
}
