/*
 * Manages distribution groups for users who have the scheduling licence and permission. Each group
 * has a name, a locale, a comma-separated role list and email recipients. Page_Load checks access
 * and registers a script that sets baseurl to the application URL. On the first request it also
 * fills the locale drop-down and the group list. The edit, add, delete and save handlers share the
 * hidden id field, which holds "add" or the GUID of the group being edited. saveButton_Click
 * validates the fields before writing them into a new or existing DistributionGroup through
 * Repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Model.Scheduling;
using TalmeVio.Web;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;
using TalmeVio.Web.Site;

namespace SolreNix.WebForm.Scheduling {
    public class DistributionGroupConfiguration : TalmeVio.Web.Site.WebControls.Page {
        protected HtmlGenericControl criticalErrorText;
        protected HtmlForm form1;
        protected ListBox distributionGroups;
        protected Button editDistributionGroup;
        protected Button deleteDistributionGroup;
        protected Button addDistributionGroup;
        protected HtmlGenericControl errorText;
        protected HtmlGenericControl editControls;
        protected Label groupNameLabel;
        protected TextBox groupName;
        protected Label groupLocaleLabel;
        protected DropDownList groupLocale;
        protected Label groupRolesLabel;
        protected TextBox groupRoles;
        protected Label emailRecipientsLabel;
        protected TextBox emailRecipients;
        protected Button saveButton;
        protected HiddenField id;

        protected void Page_Load(object sender, EventArgs e) {
            try {
                // Throwing sends a missing licence or permission to the same logged error output
                // used for other failures.
                if (!LicenseCheck.HasScheduling) { throw new Exception("Scheduling disabled."); }
                if (!Permissions.IsAllowed("scheduling")) { throw new Exception("Access Denied."); }

                // The script is registered on every request, postbacks included, so client script
                // always has baseurl. Its value is the application URL placed inside a quoted
                // string.
                this.ClientScript.RegisterClientScriptBlock(typeof(DistributionGroupConfiguration), "Load", "<script>baseurl = \"" + ApplicationUrl + "\"</script>");

                // Only the first request fills the captions and lists. Postbacks rely on the
                // controls' saved state, so the locale list is not rebuilt each time.
                if (!Page.IsPostBack) {
                    SetString(editDistributionGroup);
                    SetString(deleteDistributionGroup);
                    SetString(addDistributionGroup);
                    SetString(saveButton);
                    SetString(groupNameLabel);
                    SetString(groupLocaleLabel);
                    SetString(groupRolesLabel);
                    SetString(emailRecipientsLabel);

                    PopulateLocales();
                    PopulateDistributionGroupsList();
                    HideEditControls();
                }
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        private void PopulateLocales() {
            groupLocale.DataValueField = "Id";
            groupLocale.DataTextField = "DisplayName";
            // Only specific cultures are listed, keyed by culture name such as "en-US" and sorted
            // by display name. The save path rebuilds the culture from that name.
            groupLocale.DataSource = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures)
                .Select(s => new { Id = s.Name, DisplayName = s.DisplayName })
                .OrderBy(s => s.DisplayName);
            groupLocale.DataBind();
        }

        private void PopulateDistributionGroupsList() {
            // A null collection from the repository hides the form and shows the critical error
            // text instead of the list.
            DistributionGroupCollection data = new Repository().GetDistributionGroups();
            if (data == null) {
                ShowCriticalError();
                return;
            }

            distributionGroups.DataValueField = "Id";
            distributionGroups.DataTextField = "DisplayName";
            distributionGroups.DataSource = data
                .Select(s => new { Id = s.Guid.ToString(), DisplayName = s.Name })
                .OrderBy(s => s.DisplayName);
            distributionGroups.DataBind();
            editDistributionGroup.Enabled = distributionGroups.Rows > 0;
        }

        protected void editDistributionGroup_Click(object sender, EventArgs e) {
            try {
                HideErrors();
                // The click does nothing when no group is selected.
                if (distributionGroups.SelectedIndex <= -1) { return; }
                ShowEditControls();

                DistributionGroup listEdit = new Repository().GetDistributionGroup(new Guid(distributionGroups.SelectedValue));
                if (listEdit == null) {
                    // When the selected group no longer exists, the add handler runs instead and
                    // sets id to "add", so saving creates a new group.
                    ShowError("The selected SMTP server could not be found. A new entry has been created.");
                    addDistributionGroup_Click(sender, e);
                    return;
                }

                id.Value = listEdit.Guid.ToString();
                groupName.Text = listEdit.Name;
                // The drop-down is set to the group's culture name, which matches the Id values
                // bound in PopulateLocales.
                groupLocale.SelectedValue = listEdit.Locale.Name;
                // Roles are shown joined with ", ", the same separator PopulateDistributionGroup
                // splits on when saving.
                groupRoles.Text = String.Join(", ", listEdit.Roles);
                // The stored members are shown as text. On save, this same text box is what
                // ScheduleManager.ValidateRecipients checks and GetRecipients parses.
                emailRecipients.Text = ScheduleManager.GetRecipientList(listEdit.Members);
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void deleteDistributionGroup_Click(object sender, EventArgs e) {
            try {
                HideErrors();
                if (distributionGroups.SelectedIndex <= -1) { return; }
                HideEditControls();

                Repository repo = new Repository();
                DistributionGroup distGroup = repo.GetDistributionGroup(new Guid(distributionGroups.SelectedValue));
                // A group that was already removed is skipped without an error message.
                if (distGroup != null) {
                    repo.DeleteDistributionGroup(distGroup);
                    PopulateDistributionGroupsList();
                }
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void addDistributionGroup_Click(object sender, EventArgs e) {
            try {
                HideErrors();
                ShowEditControls();
                id.Value = "add";
                groupName.Text = "";
                // A new group starts with the page's current culture selected.
                groupLocale.SelectedValue = CurrentCulture.Name;
                groupRoles.Text = "";
                emailRecipients.Text = "";
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void saveButton_Click(object sender, EventArgs e) {
            try {
                HideErrors();

                Repository repo = new Repository();
                List<String> errors = ValidateDistributionGroup();
                if (errors.Count == 0) {
                    DistributionGroup group = null;
                    // Only a GUID id is looked up. A group deleted in the meantime comes back null
                    // and is then added as new.
                    if (id.Value != "add") { group = repo.GetDistributionGroup(new Guid(id.Value)); }
                    bool isNew = false;
                    if (group == null) {
                        isNew = true;
                        group = new DistributionGroup();
                    }
                    // The form values are copied into the group before the repository call, in
                    // both the add and the update case.
                    PopulateDistributionGroup(group);
                    if (isNew) {
                        repo.AddDistributionGroup(group);
                    }
                    else {
                        repo.UpdateDistributionGroup(group);
                    }

                    PopulateDistributionGroupsList();
                    HideEditControls();
                }
                else {
                    // Messages are joined with HTML line breaks because ShowError assigns them to
                    // InnerHtml.
                    ShowError(String.Join("<br />", errors));
                }
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        private void PopulateDistributionGroup(DistributionGroup grpEdit) {
            grpEdit.Name = groupName.Text;
            // CreateSpecificCulture rebuilds the culture from the selected name, so the stored
            // locale follows the drop-down value.
            grpEdit.Locale = System.Globalization.CultureInfo.CreateSpecificCulture(groupLocale.SelectedValue);
            grpEdit.Roles.Clear();
            // Empty pieces are removed and the rest are trimmed, so "Sales, Finance," becomes
            // "Sales" and "Finance". Roles is cleared first, so the new list replaces the old one.
            string[] roles = groupRoles.Text.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            grpEdit.Roles.AddRange(roles.Select(r => r.Trim()));

            IEnumerable<EmailAddress> recipients = ScheduleManager.GetRecipients(emailRecipients.Text);
            // Members are replaced, not merged, with the recipients parsed from the text box.
            grpEdit.Members.Clear();
            grpEdit.Members.AddRange(recipients);
        }

        private List<String> ValidateDistributionGroup() {
            List<String> errors = new List<string>();
            if (String.IsNullOrWhiteSpace(groupName.Text)) { errors.Add("The group name cannot be empty."); }
            // SelectedIndex is -1 when no locale item is selected.
            if (groupLocale.SelectedIndex == -1) { errors.Add("The locale cannot be empty."); }
            // All three checks run, so several messages can appear together.
            if (!ScheduleManager.ValidateRecipients(emailRecipients.Text)) { errors.Add("Invalid email addresses."); }

            return errors;
        }


        private void ShowCriticalError() {
            criticalErrorText.Visible = true;
            // Hiding form1 leaves only the critical error text visible.
            form1.Visible = false;
            HideEditControls();
        }

        private void ShowError(string errorMessage) {
            errorText.InnerHtml = errorMessage;
            errorText.Visible = true;
        }

        private void HideErrors() {
            errorText.InnerHtml = String.Empty;
            errorText.Visible = false;
            // Restoring form1 here undoes a critical error shown on an earlier request.
            form1.Visible = true;
        }

        private void ShowEditControls() {
            editControls.Visible = true;
        }

        private void HideEditControls() {
            editControls.Visible = false;
        }
    }
}
