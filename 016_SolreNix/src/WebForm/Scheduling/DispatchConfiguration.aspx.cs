/*
 * Lets a user who has the scheduling licence and permission list, add, edit and delete
 * distribution lists, each a name plus a set of distribution groups. Page_Load checks access, and
 * on the first request it fills the list box and hides the editor. The button handlers then work
 * on the selected entry through Repository. The hidden id field carries state between postbacks:
 * it holds "add" for a new list or the GUID of the list being edited, and saveButton_Click uses it
 * to choose between adding and updating. The chosen groups come back from the browser in
 * selectedGroupGuids, not from the selectedGroups list box.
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
    public class DistributionListConfiguration : TalmeVio.Web.Site.WebControls.Page {
        protected HtmlGenericControl criticalErrorText;
        protected HtmlForm form1;
        protected ListBox distributionLists;
        protected Button editDistributionList;
        protected Button deleteDistributionList;
        protected Button addDistributionList;
        protected HtmlGenericControl errorText;
        protected HtmlGenericControl editControls;
        protected Label listNameLabel;
        protected TextBox listName;
        protected ListBox availableGroups;
        protected ListBox selectedGroups;
        protected HiddenField selectedGroupGuids;
        protected Button saveButton;
        protected HiddenField id;

        protected void Page_Load(object sender, EventArgs e) {
            try {
                // Both checks throw, so a missing licence or permission ends up in the same logged
                // error output as any other failure.
                if (!LicenseCheck.HasScheduling) { throw new Exception("Scheduling disabled."); }
                if (!Permissions.IsAllowed("scheduling")) { throw new Exception("Access Denied."); }
                // Captions and the list are set only on the first request. On postbacks the
                // controls keep their posted state, so the selection is still there in the click
                // handlers.
                if (!Page.IsPostBack) {
                    SetString(editDistributionList);
                    SetString(deleteDistributionList);
                    SetString(addDistributionList);
                    SetString(listNameLabel);
                    SetString(saveButton);
                    PopulateDistributionListsList();
                    HideEditControls();
                }
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        private void PopulateDistributionListsList() {
            // Guid.Empty is passed as the argument. A null result is treated as critical and hides
            // the whole form behind the critical error text.
            DistributionListCollection data = new Repository().GetDistributionLists(System.Guid.Empty);
            if (data == null) {
                ShowCriticalError();
                return;
            }

            distributionLists.DataValueField = "Id";
            distributionLists.DataTextField = "DisplayName";
            // Each item shows the list name and carries its GUID as the value, sorted by name. The
            // handlers parse that value back with new Guid.
            distributionLists.DataSource = data
                .Select(s => new { Id = s.Guid.ToString(), DisplayName = s.Name })
                .OrderBy(s => s.DisplayName);
            distributionLists.DataBind();
            editDistributionList.Enabled = distributionLists.Rows > 0;
        }

        private void PopulateDistributionGroupsLists(DistributionList distList) {
            DistributionGroupCollection data = new Repository().GetDistributionGroups();
            if (data == null) {
                ShowCriticalError();
                return;
            }

            // For a new list nothing is preselected and every group is available. For an existing
            // list, a group is offered as available only when the list's Groups indexer returns
            // null for its GUID, so a group already in the list is not offered again.
            IEnumerable<DistributionGroup> selected = distList == null ? Enumerable.Empty<DistributionGroup>() : distList.Groups.Select(g => g);
            IEnumerable<DistributionGroup> available = distList != null ?
                data.Where(g => distList.Groups[g.Guid] == null) : data;

            availableGroups.DataValueField = selectedGroups.DataValueField = "Id";
            availableGroups.DataTextField = selectedGroups.DataTextField = "DisplayName";
            
            availableGroups.DataSource = available
                .Select(s => new { Id = s.Guid.ToString(), DisplayName = s.Name })
                .OrderBy(s => s.DisplayName);
            selectedGroups.DataSource = selected
                .Select(s => new { Id = s.Guid.ToString(), DisplayName = s.Name })
                .OrderBy(s => s.DisplayName);

            availableGroups.DataBind();
            selectedGroups.DataBind();
        }

        protected void editDistributionList_Click(object sender, EventArgs e) {
            try {
                HideErrors();
                // The click is ignored when nothing is selected.
                if (distributionLists.SelectedIndex <= -1) { return; }
                ShowEditControls();

                DistributionList listEdit = new Repository().GetDistributionList(new Guid(distributionLists.SelectedValue));
                if (listEdit == null) {
                    // If the selected list no longer exists, the handler falls through to the add
                    // path. That path resets id to "add", so the next save creates a new list.
                    ShowError("The selected DistributionList could not be found. A new entry has been created.");
                    addDistributionList_Click(sender, e);
                    return;
                }

                // The GUID is stored in the hidden field so that saveButton_Click can find this
                // same list on the next postback.
                id.Value = listEdit.Guid.ToString();
                listName.Text = listEdit.Name;
                PopulateDistributionGroupsLists(listEdit);
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void deleteDistributionList_Click(object sender, EventArgs e) {
            try {
                HideErrors();
                if (distributionLists.SelectedIndex <= -1) { return; }
                HideEditControls();
                Repository repo = new Repository();
                DistributionList distList = repo.GetDistributionList(new Guid(distributionLists.SelectedValue));
                // A list that no longer exists is skipped without a message, and the list box is
                // not rebound.
                if (distList != null) {
                    repo.DeleteDistributionList(distList);
                    PopulateDistributionListsList();
                }
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void addDistributionList_Click(object sender, EventArgs e) {
            try {
                HideErrors();
                ShowEditControls();
                // The "add" marker tells saveButton_Click to skip the lookup and create a new
                // list.
                id.Value = "add";
                listName.Text = "";
                PopulateDistributionGroupsLists(null);
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        protected void saveButton_Click(object sender, EventArgs e) {
            try {
                HideErrors();

                Repository repo = new Repository();
                List<String> errors = ValidateDistributionList();
                if (errors.Count == 0) {
                    DistributionList dList = null;
                    // A stored GUID whose list has since been deleted also yields null. The save
                    // then adds the list as new rather than failing.
                    if (id.Value != "add") { dList = repo.GetDistributionList(new Guid(id.Value)); }
                    bool isNew = false;
                    if (dList == null) {
                        isNew = true;
                        dList = new DistributionList();
                    }

                    PopulateDistributionList(dList);
                    if (isNew) {
                        repo.AddDistributionList(dList);
                    }
                    else {
                        repo.UpdateDistributionList(dList);
                    }

                    // The list box is rebound after the write so that it shows the new or renamed
                    // entry.
                    PopulateDistributionListsList();
                    HideEditControls();
                }
                else {
                    // Errors are joined with HTML line breaks because ShowError assigns them to
                    // InnerHtml.
                    ShowError(String.Join("<br />", errors));
                }
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        private void PopulateDistributionList(DistributionList listEdit) {
            listEdit.Name = listName.Text;
            DistributionGroupCollection allGroups = new Repository().GetDistributionGroups();

            // The hidden field holds GUIDs separated by the character with code 1, so two GUIDs
            // joined by it split into two entries. Groups is cleared first, so the saved set is
            // exactly the posted groups that still exist in the repository.
            string[] selected = selectedGroupGuids.Value.Split(Convert.ToChar(1));
            listEdit.Groups.Clear();
            foreach (string guid in selected) {
                // Each entry must be a well-formed GUID or new Guid throws. A GUID with no
                // matching group gives null and is dropped.
                DistributionGroup grp = allGroups[new Guid(guid)];
                if (grp != null) {
                    listEdit.Groups.Add(grp);
                }
            }
        }

        private List<String> ValidateDistributionList() {
            List<String> errors = new List<string>();
            // Both messages can be returned together. An empty list means the input may be saved.
            if (String.IsNullOrWhiteSpace(listName.Text)) { errors.Add("The list name cannot be empty."); }
            if (String.IsNullOrWhiteSpace(selectedGroupGuids.Value)) { errors.Add("The selected groups cannot be empty."); }

            return errors;
        }

        private void ShowCriticalError() {
            criticalErrorText.Visible = true;
            // Hiding form1 removes the page's controls from view and leaves only the critical
            // error text.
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
            // Making form1 visible again undoes an earlier ShowCriticalError at the start of every
            // action.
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
