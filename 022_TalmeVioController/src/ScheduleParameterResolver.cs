/*
 * Turns a scheduled report's parameters and text templates into final strings for one run time,
 * recipient, group and role list. ResolveParameterValues sets aside the parameter holding
 * %sendiftrue% and the one holding %emailtosendto%, returning their names through out values, and
 * expands each other parameter value with ResolveTextTemplate. Templates take override values
 * first, then time, email, group and role placeholders, and finally user and display names looked
 * up in the domain by email. A domain context is created on first need and kept until Dispose.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Mail;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.Collections;

namespace TalmeVio.Controller
{
    public class ScheduleParameterResolver : IDisposable
    {
        /// <summary>
        /// The out arrays are parallel: paramNames[i] names paramValues[i]. Either placeholder name
        /// stays null when no parameter carries it.
        /// </summary>
        public void ResolveParameterValues(IList<ReportDetails> reports, ReportDetails report, DateTime runTime, MailAddress email, string groupName, List<string> roles, CultureInfo locale, Dictionary<string, string> overrideParameters, out string sendIfTrueParamName, out string emailAddressesParamName, out string[] paramNames, out string[] paramValues)
        {
            sendIfTrueParamName = null;
            emailAddressesParamName = null;
            var paramNameList = new List<string>();
            var paramValueList = new List<string>();
            foreach (Parameter param in report.Parameters)
            {
                // Because of the short-circuit, a parameter matching %sendiftrue% is never tested
                // for %emailtosendto%; a parameter matching either one is left out of the arrays.
                if (!CheckParameterForPlaceholder(param, "%sendiftrue%", ref sendIfTrueParamName) &&
                    !CheckParameterForPlaceholder(param, "%emailtosendto%", ref emailAddressesParamName))
                {
                    paramNameList.Add(param.Name);
                    paramValueList.Add(ResolveTextTemplate(reports, runTime, param.Value, report, locale, email, groupName, roles, overrideParameters));
                }
            }

            // Multisheet reports get one extra parameter, _MultisheetMembers, carrying the sheet
            // selections unexpanded.
            if (report.RenderAreaType == RenderAreaType.Multisheet)
            {
                paramNameList.Add("_MultisheetMembers");
                paramValueList.Add(report.MultiSheetSelections);
            }

            paramNames = paramNameList.ToArray();
            paramValues = paramValueList.ToArray();
        }

        /// <summary>
        /// Compares the whole value, ignoring case, so %SendIfTrue% matches but "x %sendiftrue%"
        /// does not. The first match records the parameter name; a second match throws.
        /// </summary>
        private bool CheckParameterForPlaceholder(Parameter param, string placeholderName, ref string foundParameterName)
        {
            if (String.Equals(param.Value, placeholderName, StringComparison.CurrentCultureIgnoreCase))
            {
                if (foundParameterName == null)
                {
                    foundParameterName = param.Name;
                    return true;
                }
                else
                {
                    throw new InvalidOperationException("Only one parameter may take the " + placeholderName + " value.");
                }
            }
            return false;
        }

        public string ResolveTextTemplate(IList<ReportDetails> reports, DateTime runTime, string textTemplate, ReportDetails report, CultureInfo locale, MailAddress email, string groupName, List<string> roles, Dictionary<string, string> overrideParameters)
        {
            return ResolveTextTemplate(reports, runTime, textTemplate, report, locale, email, groupName, roles, overrideParameters, false);
        }

        public string ResolveTextTemplate(IList<ReportDetails> reports, DateTime runTime, string textTemplate, ReportDetails report, CultureInfo locale, MailAddress email, string groupName, List<string> roles, Dictionary<string, string> overrideParameters, bool removeIllegalPathChars)
        {
            // Null and empty templates both yield an empty string before any override or lookup
            // runs.
            if (String.IsNullOrEmpty(textTemplate))
            {
                return string.Empty;
            }

            if (overrideParameters != null)
            {
                foreach(var kvp in overrideParameters)
                {
                    // A key without a leading % is wrapped, so "region" replaces %region%; a key
                    // starting with % is used as given. Overrides run before the built-in
                    // placeholders, so an override named "date" takes %date% first.
                    var key = kvp.Key.StartsWith("%")?kvp.Key:"%"+kvp.Key+"%";
                    textTemplate = textTemplate.Replace(key, kvp.Value, StringComparison.CurrentCultureIgnoreCase);
                }
            }

            var datetime = runTime.ToString("G", locale);
            var date = runTime.ToString("d", locale);
            var time = runTime.ToString("t", locale);
            var mail = email != null ? email.Address : "";
            var group = groupName ?? "";
            // With no role list, the role text comes from the report's role names, or from all
            // reports when report is null.
            var roleName = roles != null ? roles.Join(",") : GetRoleNameForNull(reports, report);

            // For file-name use, each of \ / : * ? " | < > in the inserted values becomes "-", so
            // a short time of 14:30 becomes 14-30; the template and override values are left
            // unchanged.
            if (removeIllegalPathChars)
            {
                datetime = Regex.Replace(datetime, @"[\\/:*?""|<>]", "-");
                date = Regex.Replace(date, @"[\\/:*?""|<>]", "-");
                time = Regex.Replace(time, @"[\\/:*?""|<>]", "-");
                mail = Regex.Replace(mail, @"[\\/:*?""|<>]", "-");
                group = Regex.Replace(group, @"[\\/:*?""|<>]", "-");
                roleName = Regex.Replace(roleName, @"[\\/:*?""|<>]", "-");
            }

            return textTemplate
                .Replace("%datetime%", datetime, StringComparison.CurrentCultureIgnoreCase)
                .Replace("%date%", date, StringComparison.CurrentCultureIgnoreCase)
                .Replace("%time%", time, StringComparison.CurrentCultureIgnoreCase)
                .Replace("%email%", mail, StringComparison.CurrentCultureIgnoreCase)
                .Replace("%groupname%", group, StringComparison.CurrentCultureIgnoreCase)
                .Replace("%rolename%", roleName, StringComparison.CurrentCultureIgnoreCase)
                .ReplaceLazy("%username%", () => GetUserName(email), StringComparison.CurrentCultureIgnoreCase)
                .ReplaceLazy("%displayname%", () => GetDisplayName(email), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// A null address gives an empty string; otherwise the lookup runs and the stored account
        /// name is returned.
        /// </summary>
        private string GetUserName(MailAddress email)
        {
            if (email == null)
                return string.Empty;

            RetrieveDetailsForEmail(email);

            return _userNames[email.Address];
        }

        private string GetDisplayName(MailAddress email)
        {
            if (email == null)
                return string.Empty;

            RetrieveDetailsForEmail(email);

            return _displayNames[email.Address];
        }

        /// <summary>
        /// With a report, its role names joined by commas. Without one, the joined names must agree
        /// across all reports, ignoring case: "A,B" and "a,b" give "A,B" (the first seen), "A" and
        /// "B" give "mixed roles", and a null or empty list gives an empty string.
        /// </summary>
        private string GetRoleNameForNull(IList<ReportDetails> reports, ReportDetails report)
        {
            if (report == null)
            {
                string roleName = null;
                if (reports != null)
                {
                    foreach (ReportDetails rep in reports)
                    {
                        string names = rep.RoleNames.Join(",");
                        if (roleName == null)
                        {
                            roleName = names;
                        }
                        else if (!string.Equals(names, roleName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            return "mixed roles";
                        }
                    }
                }
                return roleName ?? string.Empty;
            }
            else
            {
                return report.RoleNames.Join(",");
            }
        }

        /// <summary>
        /// A server-down failure sets the flag, so no further attempt is made and null is returned
        /// from then on; other exceptions from the constructor propagate.
        /// </summary>
        private PrincipalContext GetDomainContext()
        {
            if (_domainContext == null && !_domainUncontactable)
            {
                try
                {
                    _domainContext = new PrincipalContext(ContextType.Domain);
                }
                catch (PrincipalServerDownException)
                {
                    _domainUncontactable = true;
                }
            }
            return _domainContext;
        }

        private bool _domainUncontactable;
        private PrincipalContext _domainContext;
        /// <summary>
        /// Keyed by full email address; written by RetrieveDetailsForEmail and read by the name
        /// getters.
        /// </summary>
        private Dictionary<string, string> _userNames;
        private Dictionary<string, string> _displayNames;

        /// <summary>
        /// Both names default to the part of the address before the @ and are replaced by the
        /// directory's SamAccountName and DisplayName when a user with that email is found. Each
        /// call searches again and overwrites the stored entries.
        /// </summary>
        private void RetrieveDetailsForEmail(MailAddress email)
        {
            string samAccountName = email.User;
            string displayName = samAccountName;

            if (GetDomainContext() != null)
            {
                using (var userPrincipal = new UserPrincipal(_domainContext) { EmailAddress = email.Address })
                using (var searcher = new PrincipalSearcher(userPrincipal))
                using (var foundUserPrincipal = (UserPrincipal)searcher.FindOne())
                {
                    if (foundUserPrincipal != null)
                    {
                        displayName = foundUserPrincipal.DisplayName;
                        samAccountName = foundUserPrincipal.SamAccountName;
                    }
                }
            }

            if (_userNames == null)
            {
                _userNames = new Dictionary<string, string>();
            }
            _userNames[email.Address] = samAccountName;

            if (_displayNames == null)
            {
                _displayNames = new Dictionary<string, string>();
            }
            _displayNames[email.Address] = displayName;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// The domain context is disposed only when called with true; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_domainContext != null)
                    {
                        _domainContext.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
