/*
 * Turns a report schedule into generated report outputs, saved files and emails, splitting the
 * work by recipient in one of three ways. ProcessReportInfos chooses per-user, merged-recipient or
 * per-group delivery. The choice depends on per-user placeholders in report and email templates
 * and on whether distribution lists are used. Each path builds its recipient units, collects
 * attachments through the central GetAttachments overload, writes flagged files and then sends one
 * email per unit. Derived classes supply report generation, placeholder lists, repository
 * expansion and mail transport through abstract members. A run cache lets equal report runs be
 * generated once and reused across recipients, and most steps append readable lines to the
 * caller's timing list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using System;
using TalmeVio.Controller;
using System.Diagnostics;
using System.Text;
using System.Net.Mail;
using System.ComponentModel;
using TalmeVio.Collections;
using TalmeVio.Resources;

namespace TalmeVio.Controller.Scheduling
{
    /// <summary>
    /// ReportSchedule must be set before any protected processing method is called, since most
    /// members read it without a null check.
    /// </summary>
    public abstract class ReportSchedulerControllerBase
    {
        /// <summary>
        /// Resolves report parameters and text templates against the run time, recipient and
        /// locale; it is created once per instance and used for every recipient.
        /// </summary>
        protected ScheduleParameterResolver _resolver;
        /// <summary>
        /// Timestamp passed to every parameter and template resolution. This class only reads it,
        /// so it keeps its default unless a derived class assigns it before processing.
        /// </summary>
        protected DateTime _runTime;
        /// <summary>
        /// Report runs already generated by this instance, matched with ReportRunConfig.Equals.
        /// Entries are only ever added. A run with the same report, locale, roles, parameter
        /// values, user id and overrides is produced once, and its attachments are reused for later
        /// recipients.
        /// </summary>
        private List<ReportRunConfig> _runCache;
        /// <summary>
        /// Filled from GetPerUserPlaceholdersImpl on first use and kept for the life of the
        /// instance.
        /// </summary>
        private List<string> _perUserPlaceholders;

        public ReportSchedule ReportSchedule { get; set; }

        public ReportSchedulerControllerBase()
        {
            _resolver = new ScheduleParameterResolver();
            _runCache = new List<ReportRunConfig>();
        }

        /// <summary>
        /// Chooses a delivery strategy and returns the number of mailed addresses and written
        /// files. Per-user delivery wins if the caller's report maximum or either email template
        /// needs it. Otherwise the distribution-list flag decides: merged recipients without lists,
        /// per-group delivery with them. For example, a subject containing a per-user placeholder
        /// forces per-user delivery even when every report is PerGroup.
        /// </summary>
        protected void ProcessReportInfos(List<string> timingDetails, Granularity maxReportGranularity, List<ReportDetails> reportInfos, out int recipientCount, out int savedCount)
        {
            if (maxReportGranularity == Granularity.PerUser || GetMaximumEmailGranularity(ReportSchedule.EmailSubjectTemplate, ReportSchedule.EmailBodyTemplate) == Granularity.PerUser)
            {
                this.ProcessReportInfos_PerUser(reportInfos, timingDetails, out recipientCount, out savedCount);
            }
            else if (!this.UsesDistributionLists())
            {
                this.ProcessReportInfos_MergedUsers(reportInfos, timingDetails, out recipientCount, out savedCount);
            }
            else
            {
                this.ProcessReportInfos_PerGroup(reportInfos, timingDetails, out recipientCount, out savedCount);
            }
        }

        /// <summary>
        /// Runs the reports once per distinct recipient, so placeholders resolve with that
        /// recipient's address, locale, roles, group and overrides. If any report saves to file, an
        /// empty recipient list gets one entry with no address so that files are still produced.
        /// SendEmail then skips mailing for that entry and adds zero.
        /// </summary>
        private void ProcessReportInfos_PerUser(List<ReportDetails> reports, List<string> timingDetails, out int recipientCount, out int savedCount)
        {
            recipientCount = 0;
            savedCount = 0;

            foreach (RecipientInfo recipient in GetRecipientInfos(reports.Any(r => r.SaveReportToFile)))
            {
                string[] emailAddresses;
                // emailAddresses comes back non-null only when a report run supplied its own
                // address list. GetMailAddresses then uses that list instead of the recipient's
                // own address.
                var attachmentInfos = GetAttachments(reports, recipient, timingDetails, out emailAddresses);
                if (attachmentInfos.Count > 0)
                {
                    // Files are written before the email is sent, so an exception while writing
                    // also stops this recipient's email.
                    savedCount += SaveFiles(attachmentInfos, timingDetails);
                    recipientCount += SendEmail(reports, attachmentInfos, GetMailAddresses(new MailAddress[] { recipient.Email }, emailAddresses), recipient.Email, recipient.Locale, recipient.Roles, recipient.GroupName, recipient.OverrideParameters, timingDetails);
                }
                else
                    timingDetails.Add("No attachments, so no email sent and no files saved.");
            }
        }

        /// <summary>
        /// Collapses recipients whose locale, roles, overrides and (when used) group name match
        /// into one unit. Reports are generated once per unit and sent to all its addresses
        /// together. SendEmail receives null as the individual address, so templates resolve
        /// without one.
        /// </summary>
        private void ProcessReportInfos_MergedUsers(List<ReportDetails> reports, List<string> timingDetails, out int recipientCount, out int savedCount)
        {
            recipientCount = 0;
            savedCount = 0;

            foreach (var merged in MergeRecipients(GetRecipientInfos(reports.Any(r => r.SaveReportToFile))))
            {
                string[] emailAddresses;
                var attachmentInfos = GetAttachments(reports, merged, timingDetails, out emailAddresses);
                if (attachmentInfos.Count > 0)
                {
                    savedCount += SaveFiles(attachmentInfos, timingDetails);
                    recipientCount += SendEmail(reports, attachmentInfos, GetMailAddresses(merged.Emails, emailAddresses), null, merged.Locale, merged.Roles, merged.GroupName, null, timingDetails);
                }
                else
                    timingDetails.Add("No attachments, so no email sent and no files saved.");
            }
        }

        /// <summary>
        /// Sends one email per distribution group to all its members, then one per repository user
        /// expanded from the lists. Group runs use an empty user id and repository-user runs use
        /// the user's id, so cached runs for the two never match each other.
        /// </summary>
        private void ProcessReportInfos_PerGroup(List<ReportDetails> reports, List<string> timingDetails, out int recipientCount, out int savedCount)
        {
            recipientCount = 0;
            savedCount = 0;

#pragma warning disable 612
            // Warning 612, use of an obsolete member, is suppressed only around this group loop.
            foreach (var distList in GetDistributionGroups())
            {
                string[] emailAddresses;
                var attachmentInfos = GetAttachments(reports, distList, timingDetails, out emailAddresses);
                if (attachmentInfos.Count > 0)
                {
                    savedCount += SaveFiles(attachmentInfos, timingDetails);
                    recipientCount += SendEmail(reports, attachmentInfos, GetMailAddresses(distList.Members, emailAddresses), null, distList.Locale, distList.Roles, distList.Name, distList.ParameterValues, timingDetails);
                }
                else
                    timingDetails.Add("No attachments, so no email sent and no files saved.");
            }
#pragma warning restore 612

            foreach (var repoUser in GetDistributionRepositoryUsers())
            {
                string[] emailAddresses;
                var repoEmail = new MailAddress(repoUser.EmailAddress, repoUser.DisplayName);
                // Repository users have no roles of their own, so each report falls back to its
                // RoleNames; the user's OtherFields serve as override parameters.
                var attachmentInfos = GetAttachments(reports, "", repoUser.Locale, repoUser.UserID, null, repoEmail, repoUser.OtherFields, timingDetails, out emailAddresses);
                if (attachmentInfos.Count > 0)
                {
                    savedCount += SaveFiles(attachmentInfos, timingDetails);
                    recipientCount += SendEmail(reports, attachmentInfos, new MailAddress[] { repoEmail }, repoEmail, repoUser.Locale, null, "", null, timingDetails);
                }
                else
                    timingDetails.Add("No attachments, so no email sent and no files saved.");
            }
        }

        /// <summary>
        /// Returns the schedule's reports in order. The overall maximum becomes PerUser as soon as
        /// any report's parameter values, save path or override filename contains a per-user
        /// placeholder, and stays PerGroup otherwise.
        /// </summary>
        protected List<ReportDetails> GetReportInfos(out Granularity overallMaximum)
        {
            overallMaximum = Granularity.PerGroup;

            var reportDetailsRetrievalFunctions = new List<ReportDetails>(ReportSchedule.Reports.Count);
            foreach (var reportInfo in ReportSchedule.Reports)
            {
                if (GetTextTemplates(reportInfo).Any(template => GetTextTemplateMaximumGranularity(template) == Granularity.PerUser))
                    overallMaximum = Granularity.PerUser;
                reportDetailsRetrievalFunctions.Add(reportInfo);
            }
            return reportDetailsRetrievalFunctions;
        }

        /// <summary>
        /// These adapters unpack a recipient, a merged recipient or a group into the central
        /// overload. Only the single-recipient form passes an address, and all three pass an empty
        /// user id.
        /// </summary>
        private List<AttachmentData> GetAttachments(List<ReportDetails> reports, RecipientInfo recipient, List<string> timingDetails, out string[] emailAddresses)
        {
            return GetAttachments(reports, recipient.GroupName, recipient.Locale, "", recipient.Roles, recipient.Email, recipient.OverrideParameters, timingDetails, out emailAddresses);
        }

        private List<AttachmentData> GetAttachments(List<ReportDetails> reports, MergedRecipientInfo merged, List<string> timingDetails, out string[] emailAddresses)
        {
            return GetAttachments(reports, merged.GroupName, merged.Locale, "", merged.Roles, null, merged.OverrideParameters, timingDetails, out emailAddresses);
        }

        private List<AttachmentData> GetAttachments(List<ReportDetails> reports, DistributionGroup group, List<string> timingDetails, out string[] emailAddresses)
        {
            return GetAttachments(reports, group.Name, group.Locale, "", group.Roles, null, group.ParameterValues, timingDetails, out emailAddresses);
        }

        /// <summary>
        /// Builds the attachments for one recipient unit. For each report it resolves parameters,
        /// reuses a cached run if an equal configuration exists and otherwise asks the derived
        /// class to generate one. Only attachments passing ShouldBeIncluded are returned, in report
        /// order. emailAddresses ends as the list from the last report that supplied one, or null.
        /// With reports A and B where only A returns a list, A's list is kept.
        /// </summary>
        private List<AttachmentData> GetAttachments(List<ReportDetails> reports, string groupName, CultureInfo locale, string userid, List<string> roles, MailAddress recipientEmailAddress, Dictionary<string, string> overrideParameters, List<string> timingDetails, out string[] emailAddresses)
        {
            emailAddresses = null;
            Stopwatch sw = new Stopwatch();
            List<AttachmentData> attachmentInfos = new List<AttachmentData>();
            foreach (ReportDetails reportInfo in reports)
            {
                var startTime = DateTime.Now;
                sw.Restart();
                string httpRootUrl;
                string publicSolreNixAddress;
                string[] paramNames;
                string[] paramValues;
                // Recipient roles take precedence; when they are null the report's own RoleNames
                // are used, both here and in the cache key below.
                _resolver.ResolveParameterValues(reports, reportInfo, _runTime, recipientEmailAddress, groupName,
                                                 roles ?? reportInfo.RoleNames, locale, overrideParameters, out httpRootUrl, out publicSolreNixAddress, out paramNames, out paramValues);

                // The config holds everything that can change the generated output, so it also
                // serves as the cache key.
                ReportRunConfig runConfig = new ReportRunConfig(reportInfo, locale, roles ?? reportInfo.RoleNames, paramNames, paramValues, userid, overrideParameters);

                timingDetails.Add("Begin creating " + runConfig.Report.Name + " [started: " + startTime.ToLongTimeString() + "]");
                // Pairs are joined with semicolons: names [Region, Top] with values [North, 10]
                // give "- with parameters Region=North;Top=10;".
                if (paramNames.Any())
                {
                    StringBuilder paramDetails = new StringBuilder("- with parameters ");
                    for (int i = 0; i < paramNames.Length; i++)
                        paramDetails.Append(paramNames[i] + "=" + paramValues[i] + ";");
                    timingDetails.Add(paramDetails.ToString());
                }

                // IndexOf compares with ReportRunConfig.Equals. On a hit the earlier config, with
                // its attachments and address list, replaces the one just built.
                var cachedIndex = _runCache.IndexOf(runConfig);
                if (cachedIndex == -1)
                {
                    string[] tempEmailAddresses;
                    runConfig.CreatedAttachments = GetAttachmentDatas(runConfig, reports, paramNames, paramValues, overrideParameters, httpRootUrl, publicSolreNixAddress, out tempEmailAddresses);
                    runConfig.EmailAddresses = tempEmailAddresses;
                    _runCache.Add(runConfig);
                }
                else
                    runConfig = _runCache[cachedIndex];

                // A run without its own address list leaves a list taken from an earlier report in
                // place.
                if (runConfig.EmailAddresses != null)
                    emailAddresses = runConfig.EmailAddresses;

                attachmentInfos.AddRange(runConfig.CreatedAttachments.Where(a => a.ShouldBeIncluded));

                sw.Stop();
                // Only the first created attachment's name is logged; with no attachments the
                // null-conditional yields an empty name.
                timingDetails.Add("- output name: " + runConfig.CreatedAttachments.FirstOrDefault()?.ReportName);
                timingDetails.Add(string.Format("- completed in {0:g}", sw.Elapsed));
            }

            // Merging receives the combined list from all reports of this unit, not each report's
            // output separately. ReportSchedule must be a Schedule here, or the cast throws.
            if (((Schedule)ReportSchedule).MergeFiles)
                DocumentMerger.MergeDocuments(attachmentInfos);

            return attachmentInfos;
        }

        /// <summary>
        /// Derived classes run one report for a configuration and return its attachments. They
        /// receive the resolved parameter arrays, the overrides and the two strings produced by the
        /// resolver. They may also return an address list that replaces the default recipients, or
        /// null.
        /// </summary>
        protected abstract IEnumerable<AttachmentData> GetAttachmentDatas(ReportRunConfig config, List<ReportDetails> allReports,
            string[] paramNames, string[] paramValues, Dictionary<string, string> overrideParameters,
            string sendIfTrueParamName, string emailAddressesParamName, out string[] emailAddresses);

        protected bool UsesDistributionLists()
        {
            return ReportSchedule.UsesDistributionLists;
        }

        /// <summary>
        /// Returns PerUser if either the subject or the body contains a per-user placeholder; null
        /// or empty templates count as PerGroup.
        /// </summary>
        private Granularity GetMaximumEmailGranularity(string subjectTemplate, string bodyTemplate)
        {
            var subjectGranularity = GetTextTemplateMaximumGranularity(subjectTemplate);
            var bodyGranularity = GetTextTemplateMaximumGranularity(bodyTemplate);

            return subjectGranularity == Granularity.PerUser || bodyGranularity == Granularity.PerUser
                       ? Granularity.PerUser
                       : Granularity.PerGroup;
        }

        /// <summary>
        /// Builds deduplicated recipients. With distribution lists there is one entry per group
        /// member plus one per repository user, whose display name serves as group name. Without
        /// lists there is one entry per schedule recipient, with the server locale and no roles,
        /// group or overrides. ensureRecipient adds a single entry without an address when the list
        /// would otherwise be empty.
        /// </summary>
        private List<RecipientInfo> GetRecipientInfos(bool ensureRecipient)
        {
            bool isGroupNameUsed = IsGroupNameUsed();

            List<RecipientInfo> recipients = new List<RecipientInfo>();
            if (this.UsesDistributionLists())
            {
                foreach (var distList in GetDistributionGroups())
                {
                    foreach (var email in distList.Members)
                        recipients.Add(new RecipientInfo(email.Email, distList.Locale, distList.Roles, distList.Name, isGroupNameUsed, distList.ParameterValues));
                }

                foreach (var repoUser in GetDistributionRepositoryUsers())
                    recipients.Add(new RecipientInfo(new MailAddress(repoUser.EmailAddress, repoUser.DisplayName), repoUser.Locale, null, repoUser.DisplayName, isGroupNameUsed, repoUser.OtherFields));
            }
            else
            {
                CultureInfo serverLocale = ServiceProvider.Current.GetInstance<CultureInfo>();
                foreach (EmailAddress recipient in ReportSchedule.Recipients)
                    recipients.Add(new RecipientInfo(recipient.Email, serverLocale, null, string.Empty, false, null));
            }
            // Distinct uses the RecipientInfo hash and its IEquatable Equals. An address reached
            // through two groups collapses only when the other compared fields match. Entries
            // without an address never compare equal, so all of them are kept.
            recipients = recipients.Distinct().ToList();

            if (ensureRecipient && !recipients.Any())
                recipients.Add(new RecipientInfo((MailAddress)null, ServiceProvider.Current.GetInstance<CultureInfo>(), null, string.Empty, false, null));

            return recipients;
        }

        /// <summary>
        /// Yields every text that can carry placeholders: each parameter value, the save path only
        /// when saving to file, and always the override filename, which may be null.
        /// </summary>
        private IEnumerable<string> GetTextTemplates(ReportDetails report)
        {
            foreach (var param in report.Parameters)
                yield return param.Value;

            if (report.SaveReportToFile)
                yield return report.SaveReportToFilePath;

            yield return report.OverrideFilename;
        }

        /// <summary>
        /// Placeholder matching ignores case under the current culture.
        /// </summary>
        private Granularity GetTextTemplateMaximumGranularity(string textTemplate)
        {
            return
                (
                    !string.IsNullOrEmpty(textTemplate) &&
                    GetPerUserPlaceholders().Any(perUserPlaceholder => textTemplate.Contains(perUserPlaceholder, StringComparison.CurrentCultureIgnoreCase))
                ) ? Granularity.PerUser /*Return PerUser if that's the limit*/: Granularity.PerGroup; /*Default to PerGroup*/
        }

        /// <summary>
        /// Only a non-null result is kept, so an implementation returning null is called again on
        /// the next use.
        /// </summary>
        private List<string> GetPerUserPlaceholders()
        {
            if (_perUserPlaceholders == null)
                _perUserPlaceholders = GetPerUserPlaceholdersImpl();

            return _perUserPlaceholders;
        }

        /// <summary>
        /// Supplies the placeholder strings whose presence makes output differ from user to user.
        /// </summary>
        protected abstract List<string> GetPerUserPlaceholdersImpl();

        /// <summary>
        /// Two null dictionaries are equal, and a null one never equals a non-null one, even an
        /// empty one. Otherwise both need the same count and the same value for every key, using
        /// o2's key comparison. {a:1} equals {a:1}, while {a:1} versus {a:2} or {b:1} does not.
        /// </summary>
        private static bool AreOverrideParametersEqual(Dictionary<string, string> o1, Dictionary<string, string> o2)
        {
            if (o1 == null != (o2 == null))
                return false;

            if (o1 != null)
            {
                if (o1.Count != o2.Count)
                    return false;

                foreach (var item in o1)
                {
                    string value2;
                    if (!o2.TryGetValue(item.Key, out value2))
                        return false;

                    if (item.Value != value2)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes each attachment flagged SaveFile as ReportName plus FileExtension under
        /// SaveFilePath and returns how many were written. Missing folders are created, and an
        /// existing file of that name is overwritten. The timing line is added even when nothing is
        /// saved, but an I/O exception propagates before it.
        /// </summary>
        private int SaveFiles(List<AttachmentData> attachmentInfos, List<string> timingDetails)
        {
            var fileSaveStart = DateTime.Now;
            var fileSaveWatch = Stopwatch.StartNew();
            var filesWritten = 0;
            foreach (var attachmentInfo in attachmentInfos.Where(a => a.SaveFile))
            {
                Directory.CreateDirectory(attachmentInfo.SaveFilePath);
                File.WriteAllBytes(Path.Combine(attachmentInfo.SaveFilePath, attachmentInfo.ReportName + attachmentInfo.FileExtension), attachmentInfo.FileBytes);
                filesWritten++;
            }
            timingDetails.Add("File write time: " + fileSaveWatch.Elapsed.ToString("g") + " [started: " + fileSaveStart.ToLongTimeString() + "]");
            return filesWritten;
        }

        /// <summary>
        /// Projects schedule EmailAddress entries to their MailAddress before applying the same
        /// override rule.
        /// </summary>
        private IEnumerable<MailAddress> GetMailAddresses(IEnumerable<EmailAddress> defaultMailAddresses, string[] overrideEmailAddresses)
        {
            return GetMailAddresses(defaultMailAddresses.Select(em => em.Email), overrideEmailAddresses);
        }

        /// <summary>
        /// Override addresses, when present, replace the defaults entirely, and MailAddress throws
        /// on a malformed string. The Select is deferred, so the parsing repeats each time the
        /// result is enumerated.
        /// </summary>
        private IEnumerable<MailAddress> GetMailAddresses(IEnumerable<MailAddress> defaultMailAddresses, string[] overrideEmailAddresses)
        {
            return overrideEmailAddresses != null
                       ? overrideEmailAddresses.Select(address => new MailAddress(address))
                       : defaultMailAddresses;
        }

        /// <summary>
        /// Returns the number of addresses mailed. It returns 0 without sending if any recipient is
        /// null or has a null Address, as the placeholder entry for file-only runs does. Subject
        /// and body are resolved with no specific report.
        /// </summary>
        private int SendEmail(List<ReportDetails> reports, List<AttachmentData> attachmentInfos, IEnumerable<MailAddress> recipients, MailAddress email, CultureInfo locale, List<string> roles, string groupName, Dictionary<string, string> overrideParameters, List<string> timingDetails)
        {
            if (recipients.Any(recipient => recipient?.Address == null))
            {
                return 0;
            }

            var emailStart = DateTime.Now;
            var emailWatch = Stopwatch.StartNew();

            var message = ResolveBodyTemplate(reports, attachmentInfos, _runTime, ReportSchedule.EmailBodyTemplate, null, locale, email, groupName, roles, overrideParameters, out var isHtml);

            SendEmailImpl(recipients,
                _resolver.ResolveTextTemplate(reports, _runTime, ReportSchedule.EmailSubjectTemplate, null, locale, email, groupName, roles, overrideParameters),
                isHtml,
                message,
                attachmentInfos);

            timingDetails.Add("Email send time: " + emailWatch.Elapsed.ToString("g") + " [started: " + emailStart.ToLongTimeString() + "]");

            return recipients.Count();
        }    
        
        /// <summary>
        /// Derived classes perform the send. The list includes every included attachment, even
        /// those meant only as hyperlinks or saved files.
        /// </summary>
        protected abstract void SendEmailImpl(IEnumerable<MailAddress> recipients, string subject, bool isHtml, string bodyText, List<AttachmentData> attachmentInfos);

        /// <summary>
        /// Resolves the body template, places embedded images and appends hyperlink and save-path
        /// lines. Images are numbered 1, 2 and so on among embedded images only. %imageN% is
        /// replaced by an img tag whose content id is the attachment Guid; without the token the
        /// tag is appended after a br. With two images and only "%image2%" in the body, the first
        /// is appended and the second fills the token.
        /// </summary>
        private string ResolveBodyTemplate(List<ReportDetails> reports, List<AttachmentData> attachmentInfos, DateTime runTime, string textTemplate, ReportDetails report, CultureInfo locale, MailAddress email, string groupName, List<string> roles, Dictionary<string, string> overrideParameters, out bool isHtml)
        {
            isHtml = false;

            string output = _resolver.ResolveTextTemplate(reports, runTime, textTemplate, report, locale, email, groupName, roles, overrideParameters);
            int imageIndex = 1;
            foreach (var attachmentInfo in attachmentInfos.Where(a => a.IsEmbeddedImage))
            {
                var replacement = @"<img src=""cid:" + attachmentInfo.Guid.ToString() + @""">";
                // This match is ordinal and case-sensitive, unlike the %groupname% checks.
                var search = @"%image" + imageIndex + "%";
                if (output.Contains(search))
                    output = output.Replace(search, replacement);
                else
                    output = output + "<br>" + replacement;
                isHtml = true;
                imageIndex++;
            }

            var outputBuilder = new StringBuilder(output);

            // One line break follows the template text, and one blank line follows the hyperlink
            // block when it has at least one link. Save paths come last, only for files that are
            // both saved and flagged for emailing.
            if (attachmentInfos != null)
            {
                outputBuilder.AppendLine();
                bool newLineAdded = false;
                foreach (var attachmentInfo in attachmentInfos.Where(a => a.EmailHyperlink))
                {
                    outputBuilder.AppendLine(attachmentInfo.ReportName + ": " + attachmentInfo.GetLiveHyperlinkAddress());
                    newLineAdded = true;
                }

                if (newLineAdded)
                    outputBuilder.AppendLine();

                foreach (var attachmentInfo in attachmentInfos.Where(a => a.SaveFile && a.EmailSaveFilePath))
                    outputBuilder.AppendLine(attachmentInfo.ReportName + ": " + attachmentInfo.SaveFilePath);
            }

            return outputBuilder.ToString();
        }

        /// <summary>
        /// Groups recipients by their non-email fields with a linear search, keeping first-seen
        /// order. Each group takes its values from its first recipient, so that recipient's group
        /// name is used when names are not compared. Three recipients where two share locale, roles
        /// and overrides give two entries, with two addresses and with one.
        /// </summary>
        private List<MergedRecipientInfo> MergeRecipients(List<RecipientInfo> recipients)
        {
            var mergedRecipients = new List<MergedRecipientInfo>();

            foreach (var recipient in recipients)
            {
                var existingRecipient = mergedRecipients.Find(existing => existing.NonEmailFieldsAreEqual(recipient));
                if (existingRecipient == null)
                {
                    existingRecipient = new MergedRecipientInfo(recipient);
                    mergedRecipients.Add(existingRecipient);
                }

                // A null address from the placeholder entry is stored as is, which later makes
                // SendEmail skip this email.
                existingRecipient.Emails.Add(recipient.Email);
            }

            return mergedRecipients;
        }

        /// <summary>
        /// Returns the distinct groups across all lists. Each group's ParameterValues first gets
        /// %distributionlist% set to the name of the first list holding a group with that Guid. The
        /// group objects themselves are modified. The query stays deferred, so it runs again
        /// whenever the caller enumerates it.
        /// </summary>
        protected IEnumerable<DistributionGroup> GetDistributionGroups()
        {
            if (ReportSchedule.DistributionLists == null)
                return new DistributionGroup[] { };

            var groups = ReportSchedule.DistributionLists.SelectMany(list => list.Groups).Distinct();
            foreach (var group in groups)
            {
                // For a group shared by several lists, the first list in order supplies the name.
                var matchingAddressbook = ReportSchedule.DistributionLists.FirstOrDefault(l => l.Groups.Any(grp => grp.Guid == group.Guid));
                if (matchingAddressbook != null)
                    group.ParameterValues["%distributionlist%"] = matchingAddressbook.Name;
            }
            return groups;
        }

        /// <summary>
        /// Expands each list's repository members through the derived class with the schedule Guid
        /// and removes duplicates; ReportSchedule must be a Schedule for the cast.
        /// </summary>
        protected IEnumerable<RepositoryUser> GetDistributionRepositoryUsers()
        {
            if (ReportSchedule.DistributionLists == null)
                return new RepositoryUser[] {};

            return ReportSchedule.DistributionLists.SelectMany(list => ExpandRepositoryMembers(list.RepositoryMembers, ((Schedule)ReportSchedule).Guid)).Distinct();
        }

        /// <summary>
        /// Derived classes turn a list's repository members into concrete users for the given
        /// schedule.
        /// </summary>
        protected abstract IEnumerable<RepositoryUser> ExpandRepositoryMembers(RepositoryMemberCollection repositoryMemberCollection, Guid scheduleGuid);

        /// <summary>
        /// Decides whether group names take part in recipient equality. It is true when %groupname%
        /// appears, ignoring case, in the body, the subject or any report parameter value. Save
        /// paths and override filenames are not checked.
        /// </summary>
        private bool IsGroupNameUsed()
        {
            // See if the group name is used
            if (ReportSchedule.EmailBodyTemplate != null && ReportSchedule.EmailBodyTemplate.Contains("%groupname%", StringComparison.CurrentCultureIgnoreCase))
                return true;

            if (ReportSchedule.EmailSubjectTemplate != null && ReportSchedule.EmailSubjectTemplate.Contains("%groupname%", StringComparison.CurrentCultureIgnoreCase))
                return true;

            foreach (var report in ReportSchedule.Reports)
            {
                if (IsGroupNameUsedByReport(report))
                    return true;
            }

            return false;
        }

        private bool IsGroupNameUsedByReport(ReportDetails report)
        {
            // See if the group name is used
            foreach (var parameter in report.Parameters)
            {
                if (parameter.Value != null && parameter.Value.Contains("%groupname%", StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Equality needs equal non-null addresses and equal locale, roles and overrides. When the
        /// called instance's IsGroupNameUsed is set, it also needs equal non-null group names. The
        /// same address in groups A and B stays two recipients when %groupname% is used, and can
        /// become one when it is not.
        /// </summary>
        protected class RecipientInfo: IEquatable<RecipientInfo> 
        {
            public MailAddress Email { get; private set; }
            public CultureInfo Locale { get; private set; }
            public List<string> Roles { get; private set; }
            public string GroupName { get; private set; }
            public bool IsGroupNameUsed;
            public Dictionary<string, string> OverrideParameters { get; private set; }

            public RecipientInfo(MailAddress email, CultureInfo locale, List<string> roles, string groupName, bool isGroupNameUsed, Dictionary<string, string> overrideParameters)
            {
                Email = email;
                Locale = locale;
                Roles = roles;
                GroupName = groupName;
                IsGroupNameUsed = isGroupNameUsed;
                OverrideParameters = overrideParameters;
            }

            /// <summary>
            /// Hashes only the address text, ignoring case; entries without an address all hash to
            /// 0.
            /// </summary>
            public override int GetHashCode()
            {
                return Email == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(Email.Address);
            }

            public bool Equals(RecipientInfo other)
            {
                if (Email == null || other.Email == null)
                    return false;

                if (!Email.Equals(other.Email))
                    return false;

                if (IsGroupNameUsed)
                {
                    if (GroupName == null || other.GroupName == null)
                        return false;

                    if (GroupName.Equals(other.GroupName).Not())
                        return false;
                }

                if (Locale == null != (other.Locale == null))
                    return false;

                if (!Locale.Equals(other.Locale))
                    return false;

                if (!IList.Equals(Roles, other.Roles))
                    return false;

                if (!AreOverrideParametersEqual(OverrideParameters, other.OverrideParameters))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Collects the addresses of recipients that share one set of non-email settings, taken
        /// from the first recipient added.
        /// </summary>
        protected class MergedRecipientInfo
        {
            public List<MailAddress> Emails { get; private set; }
            public CultureInfo Locale { get; private set; }
            public List<string> Roles { get; private set; }
            public string GroupName { get; private set; }
            public Dictionary<string, string> OverrideParameters { get; private set; }
            private bool IsGroupNameUsed;

            private MergedRecipientInfo(CultureInfo locale, List<string> roles, string groupName, bool isGroupNameUsed, Dictionary<string, string> overrideParameters)
            {
                Emails = new List<MailAddress>();
                Locale = locale;
                Roles = roles;
                GroupName = groupName;
                IsGroupNameUsed = isGroupNameUsed;
                OverrideParameters = overrideParameters;
            }

            public MergedRecipientInfo(RecipientInfo recipientInfo): this(recipientInfo.Locale, recipientInfo.Roles, recipientInfo.GroupName, recipientInfo.IsGroupNameUsed, recipientInfo.OverrideParameters)
            {
            }

            /// <summary>
            /// Runs the same checks as RecipientInfo.Equals except the address, using this entry's
            /// own IsGroupNameUsed flag.
            /// </summary>
            public bool NonEmailFieldsAreEqual(RecipientInfo recipient)
            {
                if (IsGroupNameUsed)
                {
                    if (GroupName == null || recipient.GroupName == null)
                        return false;

                    if (GroupName.Equals(recipient.GroupName).Not())
                        return false;
                }

                if (Locale == null != (recipient.Locale == null))
                    return false;

                if (!Locale.Equals(recipient.Locale))
                    return false;

                if (!IList.Equals(Roles, recipient.Roles))
                    return false;

                if (!AreOverrideParametersEqual(OverrideParameters, recipient.OverrideParameters))
                    return false;

                return true;
            }
        }


        /// <summary>
        /// One generated output of a report run, with flags for how it is delivered. Instances may
        /// be shared across recipients through the run cache.
        /// </summary>
        protected class AttachmentData : DocumentMerger.IMergeable
        {
            private string[] _parameterNames;
            private string[] _parameterValues;
            private bool _hyperlinkIncludesToolbar;
            private string _publicSolreNixAddress;

            public string ReportPath { get; private set; }
            public string ReportName { get; private set; }
            public string FileExtension { get; private set; }
            public byte[] FileBytes { get; private set; }
            public bool EmailHyperlink { get; private set; }
            public bool EmailAttachment { get; private set; }
            public bool SaveFile { get; private set; }
            public string SaveFilePath { get; private set; }
            public bool EmailSaveFilePath { get; private set; }
            public bool IsEmbeddedImage { get; private set; }
            public Guid Guid { get; private set; }

            private AttachmentData()
            {
            }

            public AttachmentData(string reportName, string reportPath, string fileExtension, byte[] fileBytes,
                                  string[] paramNames, string[] paramValues,
                                  bool emailHyperlink, bool hyperlinkIncludesToolbar, bool emailAttachment, bool saveFile, string saveFilePath, bool emailSaveFilePath,
                                  bool isEmbeddedImage, string publicSolreNixAddress)
            {
                ReportName = reportName;
                ReportPath = reportPath;
                FileExtension = fileExtension;
                FileBytes = fileBytes;
                _parameterNames = paramNames;
                _parameterValues = paramValues;
                EmailHyperlink = emailHyperlink;
                _hyperlinkIncludesToolbar = hyperlinkIncludesToolbar;
                EmailAttachment = emailAttachment;
                SaveFile = saveFile;
                SaveFilePath = saveFilePath;
                EmailSaveFilePath = emailSaveFilePath;
                IsEmbeddedImage = isEmbeddedImage;
                // A new Guid per instance serves as the content id that links an embedded image to
                // its img tag in the body.
                Guid = Guid.NewGuid();
                _publicSolreNixAddress = publicSolreNixAddress;
            }

            public string GetAttachmentFullName()
            {
                return ReportName + FileExtension;
            }

            /// <summary>
            /// Wraps the bytes in a read-only stream and registers it in disposables for the
            /// caller; embedded images are marked inline with the Guid as content id.
            /// </summary>
            public Attachment CreateAttachment(List<IDisposable> disposables)
            {
                var attachment = new System.Net.Mail.Attachment(CreateReportStream(disposables), GetAttachmentFullName(), GetMimeType());
                if (IsEmbeddedImage)
                {
                    attachment.ContentDisposition.Inline = true;
                    attachment.ContentId = Guid.ToString();
                }
                return attachment;
            }

            private Stream CreateReportStream(List<IDisposable> disposables)
            {
                var source = new MemoryStream(FileBytes, false);
                disposables.Add(source);
                return source;
            }

            internal string GetMimeType()
            {
                return MimeTypes.GetMimeType(FileExtension, true);
            }

            /// <summary>
            /// Builds the live view address from the public address, a slash if it lacks one, and
            /// the ShowReport page with the escaped report path. Each parameter with a non-empty
            /// value is then appended as an escaped name=value pair, plus a toolbar flag when
            /// requested. Names [a, b] with values ["1", ""] add only "&amp;a=1".
            /// </summary>
            public string GetLiveHyperlinkAddress()
            {
                var hyperlink = new StringBuilder(128);

                if (!_publicSolreNixAddress.EndsWith("/"))
                    hyperlink.Append("/");

                hyperlink.Append("WebForm/ShowReport.aspx?rep=");
                hyperlink.Append(Uri.EscapeDataString(ReportPath));

                for (int index = 0; index < _parameterNames.Length; index++)
                {
                    if (!string.IsNullOrEmpty(_parameterValues[index]))
                    {
                        hyperlink.Append("&");
                        hyperlink.Append(Uri.EscapeDataString(_parameterNames[index]));
                        hyperlink.Append("=");
                        hyperlink.Append(Uri.EscapeDataString(_parameterValues[index]));
                    }
                }

                if (_hyperlinkIncludesToolbar)
                    hyperlink.Append("&toolbar=true");

                return _publicSolreNixAddress + hyperlink.ToString();
            }

            // Part of implementation of IMergeable

            public string MergeKey
            {
                // Combines the delivery flags, save path, extension and SaveFile flag. An
                // attachment-only file with extension ".pdf" and no save path gives
                // "True:False:False::.pdf:False".
                get
                {
                    return EmailAttachment.ToString() + ":" + EmailHyperlink.ToString() + ":" + EmailSaveFilePath.ToString() + ":" + SaveFilePath + ":" + FileExtension + ":" + SaveFile.ToString();
                }
            }

            /// <summary>
            /// Shallow copy: the byte array and parameter arrays are shared, and the Guid is kept,
            /// so a copied embedded image keeps its content id.
            /// </summary>
            DocumentMerger.IMergeable DocumentMerger.IMergeable.Clone()
            {
                return new AttachmentData
                {
                    EmailAttachment = this.EmailAttachment,
                    EmailHyperlink = this.EmailHyperlink, 
                    EmailSaveFilePath = this.EmailSaveFilePath, 
                    FileBytes = this.FileBytes,
                    FileExtension = this.FileExtension, 
                    Guid = this.Guid,
                    IsEmbeddedImage = this.IsEmbeddedImage, 
                    ReportName = this.ReportName, 
                    ReportPath = this.ReportPath, 
                    SaveFile = this.SaveFile, 
                    SaveFilePath = this.SaveFilePath,
                    _parameterNames = this._parameterNames, 
                    _parameterValues = this._parameterValues
                };
            }

            public void UpdateFileData(byte[] newData)
            {
                FileBytes = newData;
            }

            /// <summary>
            /// Delivered only when bytes exist and at least one of hyperlink, attachment or
            /// save-to-file is requested; null bytes mean the no-send state.
            /// </summary>
            public bool ShouldBeIncluded 
            { 
                get 
                {
                    return ReportInNoSendState.Not() && (EmailHyperlink || EmailAttachment || SaveFile);
                }
            }

            public bool ReportInNoSendState
            {
                get 
                {
                    return FileBytes == null;
                }
            }
        }

        /// <summary>
        /// Outcome of a schedule run: level, message, run time, schedule and detail lines, which
        /// can be passed as separate arguments.
        /// </summary>
        public class ScheduleRunResult
        {
            public LogLevel Result { get; private set; }
            public string Message { get; private set; }
            public DateTime RunTime { get; private set; }
            public Schedule Schedule { get; private set; }
            public string[] Details { get; private set; }

            public ScheduleRunResult(LogLevel result, string message, DateTime runTime, Schedule schedule, params string[] details)
            {
                Result = result;
                Message = message;
                RunTime = runTime;
                Schedule = schedule;
                Details = details;
            }
        }

        /// <summary>
        /// Identifies one report run by everything that shapes its output. CreatedAttachments and
        /// EmailAddresses are filled after generation and returned again on cache hits.
        /// </summary>
        protected class ReportRunConfig : IEquatable<ReportRunConfig>
        {
            public ReportDetails Report { get; private set; }
            public CultureInfo Locale { get; private set; }
            public List<string> Roles { get; private set; }
            public string[] ParameterNames { get; private set; }
            public string[] ParameterValues { get; private set; }
            public string UserID { get; private set; }
            public Dictionary<string, string> OverrideParameters { get; private set; }

            public IEnumerable<AttachmentData> CreatedAttachments { get; set; }
            public string[] EmailAddresses { get; set; }

            public ReportRunConfig(ReportDetails report, CultureInfo locale, List<string> roles, string[] parameterNames, string[] parameterValues, string userid, Dictionary<string, string> overrideParameters)
            {
                Report = report;
                Locale = locale;
                Roles = roles;
                ParameterNames = parameterNames;
                ParameterValues = parameterValues;
                UserID = userid;
                OverrideParameters = overrideParameters;
            }

            /// <summary>
            /// Needs equal non-null reports, equal locales, roles, parameter names and values, the
            /// same user id under ordinal comparison, and equal overrides. The same report for two
            /// recipients with different locales is therefore generated twice.
            /// </summary>
            public bool Equals(ReportRunConfig other)
            {
                if (Report == null || other.Report == null)
                    return false;

                if (!Report.Equals(other.Report))
                    return false;

                if (Locale == null != (other.Locale == null))
                    return false;

                if (!Locale.Equals(other.Locale))
                    return false;

                if (!IList.Equals(Roles, other.Roles))
                    return false;

                if (!IList.Equals(ParameterNames, other.ParameterNames))
                    return false;

                if (!IList.Equals(ParameterValues, other.ParameterValues))
                    return false;

                if (UserID != other.UserID)
                    return false;

                if (!AreOverrideParametersEqual(OverrideParameters, other.OverrideParameters))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// PerUser means output must be produced for each recipient separately; PerGroup means
        /// recipients with equal settings can share it, and it is assumed until a per-user
        /// placeholder is found.
        /// </summary>
        public enum Granularity
        {
            PerUser,
            PerGroup
        };
    }
}
