/*
 * Holds publishing settings and serialises them as one "publicationoptions" element. Scalar
 * settings become attributes. The slicer map, three worksheet lists and the slides become child
 * elements. Worksheet lists are saved as sheet names. On read, the names are parked in private
 * lists, and Initialize must be called once the workbook's worksheets exist to turn them into
 * Worksheet objects. Saving also changes the object, because invalid sheets are removed from the
 * live lists first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Model.Charting;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// Holds options about how publications are published and handled.
    /// </summary>
    public class PublicationOptions : SerialisableObject
    {
        /// <summary>
        /// Counted in RefreshFrequencyUnit. It is saved as an integer attribute, and reading a
        /// non-numeric value throws from Convert.ToInt32.
        /// </summary>
        public int AutoRefreshFrequency { get; set; } = 0;
        public DateTimeIntervalType RefreshFrequencyUnit { get; set; } = DateTimeIntervalType.Minutes;
        public bool MultisheetEnablePrint { get; set; }
        public bool MultisheetEnableSaveToExcel { get; set; }
        public string MultisheetNameOverride { get; set; }
        /// <summary>
        /// The setters are private, so callers change these lists in place. Initialize clears and
        /// refills them rather than replacing them.
        /// </summary>
        public List<Worksheet> MultisheetPropagateWorksheets { get; private set; } = new List<Worksheet>();
        public List<Worksheet> MultisheetPropagateStartWorksheets { get; private set; } = new List<Worksheet>();
        public List<Worksheet> MultisheetPropagateEndWorksheets { get; private set; } = new List<Worksheet>();
        public PowerPointSlideCollection PowerPointSlides { get; private set; } = new PowerPointSlideCollection();
        public bool UsePowerPointTemplate { get; set; }
        public string PowerPointDownloadTemplate { get; set; }
        public bool PreferAliasedImages { get; set; }
        public bool AllowScheduleImage { get; set; }
        public bool AllowScheduleText { get; set; }
        public bool UseMultiSheetSlicerToSheet { get; set; }

        /// <summary>
        /// A mapping of source slicer element guids (only for the element cells) to a list of target worksheet names. Used only when <see cref="UseMultiSheetSlicerToSheet"/>
        /// is <see langword="true"/>.
        /// </summary>
        public SerialisableDictionary<Guid, List<string>> MultiSheetSlicerToSheet { get; private set; }
        public bool GlobalParameters { get; set; }
        
        public PublicationOptions()
        {
            // The element name given here must match the "multisheetslicetosheet" case in ReadXml,
            // or a saved map would be skipped on load.
            MultiSheetSlicerToSheet = new("multisheetslicetosheet");
		}

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("publicationoptions");
            
            writer.WriteAttributeString("autorefreshfrequency", AutoRefreshFrequency.ToString());
            writer.WriteAttributeString("refreshfrequencyunit", RefreshFrequencyUnit.ToString());
            writer.WriteAttributeString("multisheetenableprint", SerialisableObject.BoolToString(MultisheetEnablePrint));
            writer.WriteAttributeString("multisheetenablesavetoexcel", SerialisableObject.BoolToString(MultisheetEnableSaveToExcel));
            writer.WriteAttributeString("multisheetnameoverride", MultisheetNameOverride);

            writer.WriteAttributeString("usepowerpointtemplate", SerialisableObject.BoolToString(UsePowerPointTemplate));
            writer.WriteAttributeString("powerpointdownloadtemplate", PowerPointDownloadTemplate);
            writer.WriteAttributeString("preferaliasedimages", SerialisableObject.BoolToString(PreferAliasedImages));
            writer.WriteAttributeString("allowscheduleimage", SerialisableObject.BoolToString(AllowScheduleImage));
            writer.WriteAttributeString("allowscheduletext", SerialisableObject.BoolToString(AllowScheduleText));
            writer.WriteAttributeString("usemultisheetslicertosheet", SerialisableObject.BoolToString(UseMultiSheetSlicerToSheet));
			writer.WriteAttributeString("globalparameters", SerialisableObject.BoolToString(GlobalParameters));

			// The child elements are written in a fixed order, but ReadXml accepts them in any
			// order.
			MultiSheetSlicerToSheet?.WriteXml(writer);

			// Remove any invalid worksheets from the lists, as they will then  not serialisze out.
			MultisheetPropagateWorksheets.RemoveAll(ws => ws.IsValid == false);
            // The removal above changes the live list, so once saved, the object itself no longer
            // holds those sheets. Only each sheet's Name is written.
            MultisheetPropagateWorksheets.WriteXml(writer, "multisheetpropagateworksheets", "sheet", ws => ws.Name);

            MultisheetPropagateStartWorksheets.RemoveAll(ws => ws.IsValid == false);
            MultisheetPropagateStartWorksheets.WriteXml(writer, "multisheetpropagatestartworksheets", "sheet", ws => ws.Name);

            MultisheetPropagateEndWorksheets.RemoveAll(ws => ws.IsValid == false);
            MultisheetPropagateEndWorksheets.WriteXml(writer, "multisheetpropagateendworksheets", "sheet", ws => ws.Name);

            // Slides are written last and read back through the "slides" case.
            PowerPointSlides.WriteXml(writer);

			writer.WriteEndElement();
        }

		// While deserializing, we can only store the worksheet names. We need to delay the retrieval of the sheets
		// until the workbook is loaded completely.
		private List<string> _multisheetPropagateWorksheetNames;
        private List<string> _multisheetPropagateStartWorksheetNames;
        private List<string> _multisheetPropagateEndWorksheetNames;

        /// <summary>
        /// Call this after ReadXml and after the workbook's worksheets are loaded. Names with no
        /// match in workbook.Worksheets are dropped. For example, pending names A and B with only A
        /// in the workbook give a list holding A. A list whose element was never read keeps its
        /// current contents.
        /// </summary>
        public void Initialize(Workbook workbook)
        {
            if (_multisheetPropagateWorksheetNames != null)
            {
                MultisheetPropagateWorksheets.Clear();
                MultisheetPropagateWorksheets.AddRange(_multisheetPropagateWorksheetNames.Select(s => workbook.Worksheets[s]).Where(ws => ws != null));
                // Clearing the pending names makes a second call a no-op for this list.
                _multisheetPropagateWorksheetNames = null;
            }
            if (_multisheetPropagateStartWorksheetNames != null)
            {
                MultisheetPropagateStartWorksheets.Clear();
                MultisheetPropagateStartWorksheets.AddRange(_multisheetPropagateStartWorksheetNames.Select(s => workbook.Worksheets[s]).Where(ws => ws != null));
                _multisheetPropagateStartWorksheetNames = null;
            }
            if (_multisheetPropagateEndWorksheetNames != null)
            {
                MultisheetPropagateEndWorksheets.Clear();
                MultisheetPropagateEndWorksheets.AddRange(_multisheetPropagateEndWorksheetNames.Select(s => workbook.Worksheets[s]).Where(ws => ws != null));
                _multisheetPropagateEndWorksheetNames = null;
            }
        }

        /// <summary>
        /// The reader must be positioned on the publicationoptions start element, or this throws.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "publicationoptions")
                throw new Exception("Unexpected Node");
            // Captured before moving onto the attributes, because IsEmptyElement reports false
            // once the reader sits on an attribute node.
            bool IsEmptyElement = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute() == true)
            {
                // Unknown attributes fall through the switch and are ignored. Missing ones keep
                // their current values.
                switch (reader.Name)
                {
                    case "autorefreshfrequency":
                        AutoRefreshFrequency = Convert.ToInt32(reader.Value);
                        break;
                    case "refreshfrequencyunit":
                        RefreshFrequencyUnit = Enum.ParseEnum<DateTimeIntervalType>(reader.Value);
                        break;
                    case "multisheetenableprint":
                        MultisheetEnablePrint = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "multisheetenablesavetoexcel":
                        MultisheetEnableSaveToExcel = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "multisheetnameoverride":
                        MultisheetNameOverride = reader.Value;
                        break;

                    case "usepowerpointtemplate":
                        UsePowerPointTemplate = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "powerpointdownloadtemplate":
                        PowerPointDownloadTemplate = reader.Value;
                        break;

                    case "preferaliasedimages":
                        PreferAliasedImages = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "allowscheduleimage":
                        AllowScheduleImage = SerialisableObject.IsTrue(reader.Value);
                        break;

                    case "allowscheduletext":
                        AllowScheduleText = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "usemultisheetslicertosheet":
                        UseMultiSheetSlicerToSheet = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "globalparameters":
                        GlobalParameters = SerialisableObject.IsTrue(reader.Value);
                        break;
				}
            }
            // An empty element has no children, so reading past it ends the parse and leaves all
            // pending name lists null.
            if (IsEmptyElement == true)
            {
                reader.Read();
                return;
            }
            // Moves past the start tag to the first child node.
            reader.Read();

            // The loop ends only when it reaches a node named publicationoptions, which is the end
            // tag. Every branch must advance the reader.
            while (true)
            {
                // Text and whitespace nodes have no matching name and go to the default branch,
                // where Skip advances past them.
                switch (reader.LocalName)
                {
                    case "publicationoptions":
                        reader.Read();
                        return;

                    case "multisheetpropagateworksheets":
                        // A new list each time, so a repeated element replaces the names read
                        // earlier.
                        _multisheetPropagateWorksheetNames = new();
                        _multisheetPropagateWorksheetNames.ReadXml(reader, "multisheetpropagateworksheets", "sheet");
                        break;

                    case "multisheetpropagatestartworksheets":
                        _multisheetPropagateStartWorksheetNames = new();
                        _multisheetPropagateStartWorksheetNames.ReadXml(reader, "multisheetpropagatestartworksheets", "sheet");
                        break;

                    case "multisheetpropagateendworksheets":
                        _multisheetPropagateEndWorksheetNames = new();
                        _multisheetPropagateEndWorksheetNames.ReadXml(reader, "multisheetpropagateendworksheets", "sheet");
                        break;

                    // Slides are read straight into the live collection. Only the worksheet lists
                    // wait for Initialize.
                    case "slides":
                        PowerPointSlides.ReadXml(reader);
                        break;
                    case "multisheetslicetosheet":
                        MultiSheetSlicerToSheet.ReadXml(reader);
                        break;
					default: reader.Skip(); break;
                }
            }

        }
    }
}
