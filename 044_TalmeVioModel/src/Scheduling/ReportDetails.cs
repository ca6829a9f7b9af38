using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Text;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Resources;

namespace TalmeVio.Model.Scheduling
{
    /// <summary>
    /// Container for all items relevent to a single report within a Report Schedule
    /// </summary>
    [DebuggerDisplay("{Path,nq} ({Parameters.Count} parameters{RoleNames == null ? \"\" : \", as \" + RoleNames,nq})")]
    public class ReportDetails : SerialisableObject
    {
        /// <summary>
        /// Every new instance starts from the same defaults that Clear sets, so a report read from
        /// XML and a newly built one begin from the same values.
        /// </summary>
        public ReportDetails() => Clear();

        /// <summary>
        /// Clear back to new
        /// </summary>
        public void Clear()
        {
            // Clear issues a fresh Guid, and ReadXml never reads one back. A report that goes
            // through a read and write cycle therefore gets a new Guid every time it is loaded.
            Guid = System.Guid.NewGuid();
            Path = null;
            // RoleNames starts as an empty list, not null. WriteXml skips the roles element only
            // when RoleNames is null, so a cleared report still writes an empty roles element.
            RoleNames = new List<string>();
            Parameters = new ParameterCollection();
            EmailHyperlink = false;
            IncludeHyperlinkToolbarParameter = false;
            // By default the report is attached to the email, while the hyperlink and save-to-file
            // options start off.
            EmailAttachment = true;
            SaveReportToFile = false;
            SaveReportToFilePath = null;
            EmailSaveReportToFilePath = false;
            OverrideFilename = null;
            // Pdf is the default. Nothing here checks that a value read from the file is a defined
            // ReportRenderType member.
            RenderType = ReportRenderType.Pdf;
            ConvertFormulasToValues = false;
        }

        #region Properties

        /// <summary>
        /// Unique Guid for this report on this schedule
        /// </summary>
        public Guid Guid { get; set; }

        /// <summary>
        /// Path within Repository of the Report to run
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Holds the Name of the report.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A list of Role names to run the report as.   if set to null, It will be decided by the repository
        /// </summary>
        public List<string> RoleNames { get; set; }

        /// <summary>
        /// List of parameters to use when running the report
        /// </summary>
        public ParameterCollection Parameters { get; set; }

        /// <summary>
        /// Should the Hyperlink to Report On Server email action be run
        /// </summary>
        public bool EmailHyperlink { get; set; }

        /// <summary>
        /// Should the Report On Server hyperlink parameters be included in any emailed link.
        /// </summary>
        public bool IncludeHyperlinkToolbarParameter { get; set; }

        /// <summary>
        /// Should the report be mailed to the email addresses specified
        /// </summary>
        public bool EmailAttachment { get; set; }

        /// <summary>
        /// Should the report be saved to disk
        /// </summary>
        public bool SaveReportToFile { get; set; }

        /// <summary>
        /// If the Report is to be Saved to File, what path should is be saved to
        /// </summary>
        public string SaveReportToFilePath { get; set; }

        /// <summary>
        /// Should the report be emailed to the email addresses specified?
        /// </summary>
        public bool EmailSaveReportToFilePath { get; set; }

        /// <summary>
        /// [May be null]. Specified the filename to use when saving to disk. If it is null, we generate a name based on user and time 
        /// </summary>
        public string OverrideFilename { get; set; }

        /// <summary>
        /// Render type to use when saving report to disk. [May be None or Excel - The other render options are not valid for Schedules]
        /// </summary>
        public ReportRenderType RenderType { get; set; }

        /// <summary>
        /// Controls which section of an excel report to render. [Either All, or same sheet]
        /// </summary>
        public RenderAreaType RenderAreaType { get; set; }

        /// <summary>
        /// Controls what area or areas of an excel sheet to display.
        /// </summary>
        public string RenderAreaDetail { get; set; }

        /// <summary>
        /// This holds plain text in memory. In XML it is stored as Base64 of its UTF-16
        /// (Encoding.Unicode) bytes.
        /// </summary>
        public string MultiSheetSelections {get; set;}

        /// <summary>
        /// Flag controlling whether the report formulas should be converted to values when attached to the report
        /// </summary>
        public bool ConvertFormulasToValues{get;set;}

        /// <summary>
        ///     An explicit order defined in the report schedule definition file. If all reports do not have this value (or
        ///     share the same value) then their execution order will not be defined.
        /// </summary>
        public int Order { get; set; }

        #endregion

        /// <summary>
        /// Reads a report element. The reader must be positioned on it, and it is left past the
        /// closing tag. Clear runs first, so any child element that is absent keeps its default
        /// value rather than a value from an earlier load.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            // This is checked before Clear, so a misplaced reader throws without changing the
            // object.
            if(reader.LocalName != "report")
                throw new Exception("Unexpected Node");
            
            Clear();
            //there are no items to load at present.
            if(reader.IsEmptyElement)
            {
                // A self-closing report element has no end tag, so one Read is enough to move past
                // it.
                reader.Read();
                return;
            }
            
            reader.Read(); // start of report element

            // The loop only exits on the closing report element. Every case must move the reader
            // forward, or the loop never ends. A document truncated before the end tag gives an
            // empty LocalName, which falls to Skip over and over.
            while (true) 
            {
                switch (reader.LocalName)
                {
                    // Only the end tag reaches this case, because nested elements are consumed by
                    // their own cases. A nested element named "report" would end the read early.
                    case "report":
                        reader.Read(); 
                        return;

                    case "path":
                        Path = reader.ReadElementContentAsString();
                        break;

                    case "reportname":
                        Name = reader.ReadElementContentAsString();
                        break;

                    case "roles":
                        // RoleNames is never null here because Clear has just set it. If the roles
                        // element is absent, the list stays empty instead of null.
                        RoleNames.ReadXml(reader,"roles","role");
                        break;

                    case "parameters":
                        Parameters.ReadXml(reader);
                        break;
                    
                    case "emailHyperlink":
                        EmailHyperlink = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "includeHyperlinkToolbarParameter":
                        IncludeHyperlinkToolbarParameter = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "emailAttachment":
                        EmailAttachment = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "saveReportToFile":
                        SaveReportToFile = IsTrue(reader.ReadElementContentAsString());
                        break;
                    
                    case "saveReportToFilePath":
                        SaveReportToFilePath = reader.ReadElementContentAsString();
                        break;
                    
                    case "emailSaveReportToFilePath":
                        EmailSaveReportToFilePath = IsTrue(reader.ReadElementContentAsString());
                        break;
                    
                    case "overrideFilename":
                        OverrideFilename = reader.ReadElementContentAsString();
                        break;

                    case "renderType":
                        // The enum is stored as its integer value. Renumbering ReportRenderType
                        // would change how saved schedules load.
                        RenderType = (ReportRenderType)reader.ReadElementContentAsInt();
                        break;
                    
                    case "renderAreaType":
                        RenderAreaType = (RenderAreaType)reader.ReadElementContentAsInt();
                        break;

                    case "order":
                        Order = reader.ReadElementContentAsInt();
                        break;

                    case "renderAreaDetail":
                        RenderAreaDetail = reader.ReadElementContentAsString();
                        break;
                    
                    // The element name is singular, unlike the property. WriteXml uses the same
                    // name, and the two must stay matched.
                    case "convertFormulaToValues":
                        ConvertFormulasToValues = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "multisheetselections":
                        //Reading in a string encoded in Base64
                       MultiSheetSelections = Encoding.Unicode.GetString(Convert.FromBase64String(reader.ReadElementContentAsString()));
                    break;

                    // Unknown elements are skipped whole, so newer files with extra elements still
                    // load.
                    default:  reader.Skip(); break;
                }
            }
        }

        /// <summary>
        /// Writes the report as one report element. ReadXml accepts the child elements in any
        /// order, so the order here only affects how the file looks.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            #region Basic Report

            writer.WriteStartElement("report");
            // A null Path or Name still produces an empty element, so these are read back as empty
            // strings, not null.
            writer.WriteElementString("path", Path);
            writer.WriteElementString("reportname", Name);

            // A null RoleNames leaves out the roles element. On reading, Clear turns it back into
            // an empty list, so null does not survive a round trip.
            if(RoleNames != null)
                RoleNames.WriteXml(writer, "roles", "role");

            Parameters.WriteXml(writer);
            
            writer.WriteElementString("emailHyperlink", BoolToString(EmailHyperlink));
            writer.WriteElementString("includeHyperlinkToolbarParameter", BoolToString(IncludeHyperlinkToolbarParameter));
            writer.WriteElementString("emailAttachment", BoolToString(EmailAttachment));
            
            writer.WriteElementString("saveReportToFile", BoolToString(SaveReportToFile));
            writer.WriteElementString("saveReportToFilePath", SaveReportToFilePath);
            writer.WriteElementString("emailSaveReportToFilePath", BoolToString(EmailSaveReportToFilePath));
            writer.WriteElementString("overrideFilename", OverrideFilename);
            
            // Order is written and read back, but Guid is not, so report identity is not kept
            // across saves.
            writer.WriteElementString("order", Order.ToString());

            writer.WriteElementString("renderType", (Convert.ToInt32(RenderType).ToString()));
            
            writer.WriteElementString("renderAreaType", (Convert.ToInt32(RenderAreaType).ToString()));
            writer.WriteElementString("renderAreaDetail", RenderAreaDetail);

            writer.WriteElementString("convertFormulaToValues", BoolToString(ConvertFormulasToValues));

            // A null value is written as an empty Base64 element. It reads back as an empty
            // string, not null.
            var bytes = Encoding.Unicode.GetBytes(MultiSheetSelections ?? "");            

            writer.WriteElementString("multisheetselections", Convert.ToBase64String(bytes));

            writer.WriteEndElement();

            #endregion
        }
    }

    /// <summary>
    /// Specialised Collection of ReportDetails objects, and (de)serialisation routines
    /// </summary>
    public class ReportDetailsCollection : SerialisableObjectCollection<ReportDetails>
    {
        /// <summary>
        /// The collection is serialised under a reports element, which is the name
        /// ReportSchedule.ReadXml matches on.
        /// </summary>
        public ReportDetailsCollection() : base("reports") {}
    }
}
