using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model.Scheduling;
using TalmeVio.Xml.Serialization;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Extensions;

namespace TalmeVio.Model.Scheduling
{
    /// <summary>
    /// A Schedule that runs one or more reports sequentially, and emails to one or more recipients
    /// </summary>
    public class ReportSchedule : Schedule
    {
        #region Constructors etc..

        /// <summary>
        /// Holds the SMTP server id read from XML until SetupSmtpServer resolves it against the
        /// server list. Guid.Empty means there is nothing pending.
        /// </summary>
        private Guid _smtpServerGuid; //Stored only temporarily - before the SmtpServerCollection is passed to the schedule

        /// <summary>
        /// This runs from the base constructor, before any ReportSchedule field initialisers would
        /// take effect, so all collections are built here. IsHTML, SmtpServer and _smtpServerGuid
        /// are not reset.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            EmailSubjectTemplate = EmailBodyTemplate = null;
            Reports = new ReportDetailsCollection();
            Recipients = new EmailAddressCollection();
            // This element name must match the failureEmailAddresses case in ReadXml. Otherwise
            // failure recipients would be read as ordinary recipients or skipped.
            FailureRecipients = new EmailAddressCollection("failureEmailAddresses");
            DistributionLists = new DistributionListCollection();
            // Null means there are no unresolved ids, so WriteAdditionalXml writes from
            // DistributionLists instead.
            ListGuids = null;
            SubscriptionType = SubscriptionType.NoSubscription;
        }

        public override ScheduleType GetScheduleType() => ScheduleType.ReportSchedule;

        /// <summary>
        /// The Xml setter comes from the base class and is assumed to go through ReadXml.
        /// SetupSmtpServer and SetupLists must still be called afterwards to resolve the stored
        /// ids.
        /// </summary>
        public static ReportSchedule CreateInstance(string xml)
        {
            var result = new ReportSchedule { Xml = xml };

            return result;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The SMTP server to use when sending the email
        /// </summary>
        public SmtpServer SmtpServer { get; set; }

        /// <summary>
        /// Looks up the SMTP server the schedule wants to use from a list
        /// </summary>
        /// <param name="allServers"></param>
        public void SetupSmtpServer(SmtpServerCollection allServers)
        {
            // This runs when an id is pending, or when no server is set yet, so an unresolved
            // schedule falls back to the lookup result for an empty id. With a null list, the
            // pending id is still cleared and the lookup is lost.
            if (_smtpServerGuid != Guid.Empty || SmtpServer is null)
            {
                if (allServers is not null)
                    SmtpServer = allServers.GetServerWithIdOrDefault(_smtpServerGuid);

                _smtpServerGuid = Guid.Empty;
            }
        }

        /// <summary>
        /// The subject for the emails. Must contain HTML format if IsHTML is true
        /// </summary>
        public string EmailSubjectTemplate { get; set; }

        /// <summary>
        /// The body of the email. Must contain HTML format if IsHTML is true
        /// </summary>
        public string EmailBodyTemplate { get; set; }

        /// <summary>
        /// Defines what subscription users can set on this schedule
        /// </summary>
        public SubscriptionType SubscriptionType { get; set; }

        /// <summary>
        /// Is the body in HTML format
        /// </summary>
        public bool IsHTML { get; set; }

        /// <summary>
        /// Things to attach to the email, and have run on schedule
        /// </summary>
        public ReportDetailsCollection Reports { get; set; }

        /// <summary>
        /// All the recipients to get the report
        /// </summary>
        public EmailAddressCollection Recipients { get; set; }

        /// <summary>
        /// All the recipients to get the report in the event of an error.  Not used in any attached actions.
        /// </summary>
        public EmailAddressCollection FailureRecipients { get; set; }

        /// <summary>
        /// The collection of distribution lists to use for message delivery
        /// </summary>
        public DistributionListCollection DistributionLists { get; set; }

        /// <summary>
        /// A set of unique IDs of distribution lists to use for message delivery
        /// </summary>
        List<Guid> ListGuids { get; set; }

        /// <summary>
        /// Resolves the ListGuids into references into an actual collection
        /// </summary>
        /// <param name="AllLists">The collection to resolve the guids from</param>
        public void SetupLists(DistributionListCollection AllLists)
        {
            //If we have previously read in ListGuids, then resolve them...
            if (ListGuids is not null)
            {
                // Resolved lists replace whatever was there. Ids missing from AllLists are dropped
                // without an error, so saving afterwards removes them from the file.
                DistributionLists.Clear();

                //If we have a list of GUIDs and a master list to compare again - then...
                foreach (var guid in ListGuids)
                {
                    DistributionList l = AllLists[guid];

                    // If the guid is found in the master list - set it
                    if (l is not null)
                        DistributionLists.Add(l);
                }

                //We're done with this temporary property
                ListGuids = null;
            }
        }

        #endregion

        /// <summary>
        /// The flat read of distribution lists relies on the distributionlists wrapper being
        /// consumed with a single Read, so each distributionlist child then shows up at this loop
        /// level.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if(reader.LocalName != "reportSchedule")
                throw new Exception("Unexpected Node");
            
            // Setting ListGuids to an empty list marks the schedule as freshly loaded. Until
            // SetupLists runs, WriteAdditionalXml writes these ids and ignores DistributionLists.
            // An empty list still counts as "loaded, not yet resolved".
            ListGuids = new List<Guid>();
        
            //root element for this object but there are no elements to load.
            if(reader.IsEmptyElement)
            {
                reader.Read();
                return ;
            }
            
            reader.Read(); // start of report element

            while (true) 
            {
                switch (reader.LocalName)
                {
                    // Reached only on the closing tag, because every child case consumes its own
                    // element.
                    case "reportSchedule":
                        reader.Read(); 
                        return;

                    case "smtpServer":
                        // new Guid throws FormatException on text that is not a Guid, and that
                        // aborts the whole load.
                        _smtpServerGuid = new Guid(reader.ReadElementContentAsString());
                        break;
                    case "emailSubjectTemplate":
                        EmailSubjectTemplate = reader.ReadElementContentAsString();
                        break;
                    case "emailBodyTemplate":
                        EmailBodyTemplate = reader.ReadElementContentAsString();
                        break;
                    case "ishtml" :
                        IsHTML = IsTrue(reader.ReadElementContentAsString());
                       break;
                    case "subscriptiontype":
                        SubscriptionType = (SubscriptionType) reader.ReadElementContentAsInt();
                       break;
                    case "reports":
                        Reports.ReadXml(reader);
                        break;
                    case "emailAddresses":
                        Recipients.ReadXml(reader);
                        break;
                    case "failureEmailAddresses":
                        FailureRecipients.ReadXml(reader);
                        break;

                    //This is nasty = we need a hierarchial read of the distribution lists collection
                    case "distributionlists": reader.Read(); break;
                    case "distributionlist":

                        // This assumes distributionlist is self-closing. A missing guid attribute
                        // makes new Guid(null) throw ArgumentNullException.
                        ListGuids.Add(new Guid(reader.GetAttribute("guid")));

                        reader.Read();

                        break;

                    // Shared schedule fields such as name and recurrence are read by the base
                    // class. Anything it does not recognise is skipped.
                    default: ReadUnknownScheduleElement(reader); break;
                }
            }
        }

        protected override string GetXmlElementName() => "reportSchedule";

        /// <summary>
        /// Called from Schedule.WriteXml inside the reportSchedule element, after the common
        /// fields.
        /// </summary>
        protected override void WriteAdditionalXml(XmlWriter writer)
        {
            if (SmtpServer is not null)
                writer.WriteElementString("smtpServer", SmtpServer.Guid.ToString());

            if (!String.IsNullOrEmpty(EmailSubjectTemplate))
                writer.WriteElementString("emailSubjectTemplate", EmailSubjectTemplate);

            if (!String.IsNullOrEmpty(EmailBodyTemplate))
                writer.WriteElementString("emailBodyTemplate", EmailBodyTemplate);

            // This writes bool.ToString ("True"/"False"), unlike the BoolToString used for the
            // other flags. ReadXml reads it back through IsTrue.
            writer.WriteElementString("ishtml", IsHTML.ToString());
            writer.WriteElementString("subscriptiontype", ((int) SubscriptionType).ToString());

            Reports.WriteXml(writer);
            Recipients.WriteXml(writer);
            FailureRecipients.WriteXml(writer);

            // We can arrive here with our ListGuids still set.     
            // In which case we just output those as a list of GUIDs

            writer.WriteStartElement("distributionlists");

            // Ids that were read but never resolved are written back unchanged, so saving before
            // SetupLists runs does not lose lists.
            if (ListGuids != null)
            {
                foreach (Guid guid in ListGuids)
                {
                    writer.WriteStartElement("distributionlist");
                    writer.WriteAttributeString("guid", guid.ToString());
                    writer.WriteEndElement();
                }
            }
            else
            {
                foreach (DistributionList f in DistributionLists)
                {
                    writer.WriteStartElement("distributionlist");
                    writer.WriteAttributeString("guid", f.Guid.ToString());
                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Validates the current report schedule
        /// </summary>
        /// <param name="errorResourceNames">List of resourceKeys of error messages</param>
        /// <returns>Whether the schedule is valid</returns>
        public bool Validate(out List<string> errorResourceNames)
        {
            // Errors are resource keys, not messages. Every check runs, so all problems are
            // reported together instead of stopping at the first.
            errorResourceNames = new List<string>();

            // Check the name has been set.
            if (String.IsNullOrWhiteSpace(Name))
                errorResourceNames.Add("SchedInvalid_Name");

            // If the schedule ever runs, then we need a start time.
            if (RecurrenceType != RecurrenceType.None && FirstRunTime == DateTime.MaxValue)
                errorResourceNames.Add("SchedInvalid_StartTime");

            //Validate the recurrence pattern
            switch (RecurrenceType)
            {
                // Daily and weekly schedules need a positive interval. GetNextDailyRunTime treats
                // 0 or less as never running.
                case RecurrenceType.Daily:

                    // Must recur every so often
                    if (RecurEvery < 1)
                        errorResourceNames.Add("SchedInvalid_Recur");

                    break;

                case RecurrenceType.Weekly:

                    // Must recur every so often
                    if (RecurEvery < 1)
                        errorResourceNames.Add("SchedInvalid_Recur");

                    // Must recur on at least one day
                    if (WeeklyRecurrenceDays == null || WeeklyRecurrenceDays.Count == 0)
                        errorResourceNames.Add("SchedInvalid_RecurDayOfWeek");

                    break;

                // RecurEvery is not checked for monthly schedules because the monthly calculation
                // ignores it.
                case RecurrenceType.Monthly:

                    // Must recur on at least one day
                    if (MonthlyRecurrenceDays == null || MonthlyRecurrenceDays.Count == 0)
                        errorResourceNames.Add("SchedInvalid_RecurDayOfMonth");

                    // Must recur in at least one month
                    if (MonthlyRecurrenceMonths == null || MonthlyRecurrenceMonths.Count == 0)
                        errorResourceNames.Add("SchedInvalid_RecurMonth");

                    break;

                // A one-off schedule needs only the start time checked above.
                case RecurrenceType.None:

                    break;
            }

            //Validate the parameters

            bool emailDynamicDuplicateParameterAdded = false;
            // Duplicate %SENDIFTRUE% is counted per report, because its existence flag resets for
            // each report. Duplicate %EMAILTOSENDTO% is counted across all reports in the
            // schedule.
            bool sendIfTrueDuplicateParameterAdded = false;
            // Declared outside the loop over reports, so a second %EMAILTOSENDTO% in a different
            // report is still a duplicate.
            bool emailDynamicParameterExists = false;
            foreach (var report in Reports)
            {
                bool sendIfTrueParameterExists = false;

                foreach (var p in report.Parameters)
                {
                    // Add error one time if reports contain mulitiple %EMAILTOSENDTO% parameters.
                    if (!emailDynamicDuplicateParameterAdded && String.Equals("%emailtosendto%", p.Value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Another parameter has been found
                        if (emailDynamicParameterExists)
                        {
                            // Each duplicate error is added at most once, however many more
                            // matches follow.
                            errorResourceNames.Add("SchedInvalid_EmailOnce");
                            emailDynamicDuplicateParameterAdded = true;
                        }
                        emailDynamicParameterExists = true;
                    }

                    // Add error one time if reports contain mulitiple %SENDIFTRUE% parameters.
                    if (!sendIfTrueDuplicateParameterAdded && String.Equals("%sendiftrue%", p.Value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Another parameter has been found
                        if (sendIfTrueParameterExists)
                        {
                            errorResourceNames.Add("SchedInvalid_SendIfTrueOnce");
                            sendIfTrueDuplicateParameterAdded = true;
                        }
                        sendIfTrueParameterExists = true;
                    }
                }
            }

            // The result is true only when no check added an error key.
            return errorResourceNames.Count == 0;
            }

        /// <summary>
        /// Indicates whether the schedule has any distribution lists enabled
        /// </summary>
        public bool UsesDistributionLists => (ListGuids != null && ListGuids.Any()) || DistributionLists.Any();
    }
}
