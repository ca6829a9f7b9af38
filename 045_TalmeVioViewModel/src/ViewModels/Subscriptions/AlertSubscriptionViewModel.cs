/*
 * Backs an alert subscription form, exposing the AlertSubscription's settings as bindable
 * properties stored through the base class's GetValue and SetValue. The subscription type decides
 * which template tags are offered. SetupFormats rebuilds FormatTemplates and rewrites the author,
 * title and content templates between comment tags and repository tags; it runs at construction
 * and whenever SubscriptionType changes. Each template has a Selected* wrapper for a combo box and
 * an IsCustom* flag for a free-text box, both derived from whether the template is a key of
 * FormatTemplates. Every property notification also marks the subscription as updated through the
 * OnPropertyChanged override.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TalmeVio.Model;
using TalmeVio.Model.Subscriptions;
using TalmeVio.View;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels.Subscriptions
{
    public class AlertSubscriptionViewModel : ObjectPropertiesBaseViewModel
    {
        public AlertSubscription AlertSubscription { get; private set; }

        /// <summary>
        /// SetupFormats runs before the comment slice exists. Because it assigns FormatTemplates,
        /// its notification already sets AlertSubscription.Updated during construction.
        /// </summary>
        public AlertSubscriptionViewModel(ApplicationContext ctx, AlertSubscription alertsub, string baseUrl) : base(ctx, alertsub)
        {
            AlertSubscription = alertsub;
            _baseUrl = baseUrl;

            SetupFormats();

            BrowseRepo = new RelayCommand(_ => OnBrowseRepo());

            // The slice view model starts from the subscription's own connection and comment
            // slice; the handler attached next copies any later connection change back to the
            // model.
            CommentSlice = new CubeSliceViewModel(ctx,
                                                    alertsub.Connection,
                                                    alertsub.CommentSlice);

            CommentSlice.ConnectionChanged += CommentSlice_ConnectionChanged;

            // Derived from the stored path: a null or empty RepositoryPath starts with the path
            // switch off.
            IsRepoPathSet = !string.IsNullOrEmpty(alertsub.RepositoryPath);
        }

        #region FormatTemplates

        /// <summary>
        /// Prefix used both to resolve folder names for RepositoryPathText and to build Link.
        /// </summary>
        string _baseUrl;

        /// <summary>
        /// Keys are template strings and values are the localised labels shown in the combo box;
        /// the empty key stands for the custom entry.
        /// </summary>
        Dictionary<string, string> _formatTemplates;
        public Dictionary<string, string> FormatTemplates
        {
            get { return _formatTemplates; }
            set
            {
                if (FormatTemplates != value)
                {
                    _formatTemplates = value;
                    OnPropertyChanged("FormatTemplates");
                }
            }
        }

        /// <summary>
        /// Binds against the selected combo box item - when a custom value is selected
        /// so FormatTemplates will not contain the key, we do not change the ComboBox selection
        /// which has the desired behaviour.
        /// </summary>
        public string SelectedAuthorTemplate
        {
            get
            {
                // Returns an empty string for a custom template, which selects the custom entry
                // keyed by the empty string.
                return IsCustomAuthorTemplate ? "" : AuthorTemplate;
            }
            set
            {
                // Choosing the custom entry appends a space instead of clearing the template, so
                // the text is kept but no longer matches a key. For example, "%createdby%" becomes
                // "%createdby% ", IsCustomAuthorTemplate turns true, and the free-text box opens
                // with the old value.
                if (value == "")
                {
                    AuthorTemplate += " ";
                }
                else
                {
                    AuthorTemplate = value;
                }
            }
        }

        /// <summary>
        /// Helper property used to enable/disable the custom textbox
        /// </summary>
        public bool IsCustomAuthorTemplate
        {
            // Recomputed on each read from FormatTemplates, so it follows the dictionary when
            // SetupFormats swaps it.
            get { return !FormatTemplates.ContainsKey(AuthorTemplate); }
        }

        public string AuthorTemplate
        {
            get { return GetValue<string>(); }
            set
            {
                // The dependent wrapper properties are notified only when SetValue reports a
                // change.
                if (SetValue(value))
                {
                    OnPropertyChanged("SelectedAuthorTemplate");
                    OnPropertyChanged("IsCustomAuthorTemplate");
                }
            }
        }

        public string SelectedTitleTemplate
        {
            get
            {
                return IsCustomTitleTemplate ? "" : TitleTemplate;
            }
            set
            {
                // Same custom-entry rule as the author template: the appended space keeps the text
                // but breaks its match with any key.
                if (value == "")
                {
                    TitleTemplate += " ";
                }
                else
                {
                    TitleTemplate = value;
                }
            }
        }

        /// <summary>
        /// Helper property used to enable/disable the custom textbox
        /// </summary>
        public bool IsCustomTitleTemplate
        {
            get { return !FormatTemplates.ContainsKey(TitleTemplate); }
        }

        public string TitleTemplate
        {
            get { return GetValue<string>(); }
            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged("SelectedTitleTemplate");
                    OnPropertyChanged("IsCustomTitleTemplate");
                }
            }
        }

        public string SelectedContentTemplate
        {
            get
            {
                return IsCustomContentTemplate ? "" : ContentTemplate;
            }
            set
            {
                // Same custom-entry rule again: the content text is kept but made to differ from
                // every key.
                if (value == "")
                {
                    ContentTemplate += " ";
                }
                else
                {
                    ContentTemplate = value;
                }
            }
        }

        /// <summary>
        /// Helper property used to enable/disable the custom textbox
        /// </summary>
        public bool IsCustomContentTemplate
        {
            get { return !FormatTemplates.ContainsKey(ContentTemplate); }
        }

        public string ContentTemplate
        {
            get { return GetValue<string>(); }
            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged("SelectedContentTemplate");
                    OnPropertyChanged("IsCustomContentTemplate");
                }
            }
        }

        /// <summary>
        /// Picks the tag set for the current SubscriptionType, fills the dictionary and rewrites
        /// the three templates, then publishes the dictionary last. The templates are therefore
        /// already in the new tag set when bindings re-read them after the FormatTemplates
        /// notification.
        /// </summary>
        void SetupFormats()
        {
            var dic = new Dictionary<string, string>();

            // The two arrays are parallel: the tag at index i in one set corresponds to the tag at
            // index i in the other, which is how ReplaceTags translates between them.
            var commentKeys = new string[] { "%createdby%", "%commenttext%", "%shorttext%", "%datecreated%", "%formattedcomment%" };
            var repoKeys = new string[] { "%publishedby%", "%reportpath%", "%reportname%", "%datepublished%", "%changedescription%" };

            if (IsRepository)
            {
                // The entry with the empty key is the custom option used by the Selected*
                // wrappers.
                dic.Add("", GetString("alertCustom"));
                dic.Add("%publishedby%", GetString("alertRepoAuthor"));
                dic.Add("%reportpath%", GetString("alertRepoText"));
                dic.Add("%reportname%", GetString("alertRepoShortText"));
                dic.Add("%datepublished%", GetString("alertRepoCreated"));
                dic.Add("%changedescription%", GetString("alertRepoFormattedComment"));
                // These combined keys use repository tags, so a template that matches one of
                // the combined keys in comment mode still matches after the tag swap.
                dic.Add("%publishedby% %reportname%", GetString("alertRepoAuthorText"));
                dic.Add("%publishedby% %datepublished%", GetString("alertRepoAuthorCreated"));

                // If any of the current selections are present in new list, replace with new tag
                AuthorTemplate = ReplaceTags(AuthorTemplate, commentKeys, repoKeys);
                ContentTemplate = ReplaceTags(ContentTemplate, commentKeys, repoKeys);
                TitleTemplate = ReplaceTags(TitleTemplate, commentKeys, repoKeys);
            }
            else
            {
                dic.Add("", GetString("alertCustom"));
                dic.Add("%createdby%", GetString("alertAuthor"));
                dic.Add("%commenttext%", GetString("alertText"));
                dic.Add("%shorttext%", GetString("alertShortText"));
                dic.Add("%datecreated%", GetString("alertCreated"));
                dic.Add("%formattedcomment%", GetString("alertFormattedComment"));
                dic.Add("%createdby% %shorttext%", GetString("alertAuthorText"));
                dic.Add("%createdby% %datecreated%", GetString("alertAuthorCreated"));

                // If any of the current selections are present in new list, replace with new tag
                AuthorTemplate = ReplaceTags(AuthorTemplate, repoKeys, commentKeys);
                ContentTemplate = ReplaceTags(ContentTemplate, repoKeys, commentKeys);
                TitleTemplate = ReplaceTags(TitleTemplate, repoKeys, commentKeys);
            }

            // Its notification also sets AlertSubscription.Updated through the override at the end
            // of the class.
            FormatTemplates = dic;
        }

        /// <summary>
        /// Applies the replacements in array order across the whole string, so every occurrence of
        /// each source tag changes. curVal must not be null, since Replace is called on it, and
        /// dest needs at least as many entries as src.
        /// </summary>
        string ReplaceTags(string curVal, string[] src, string[] dest)
        {
            for (int ii = 0; ii < src.Length; ii++)
            {
                curVal = curVal.Replace(src[ii], dest[ii]);
            }

            return curVal;
        }
        #endregion

        public string Name
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string CommentWorkbookKey
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool IsEnabled
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool LimitResults
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public int ResultLimit
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        public bool RepositoryPathIncludeSubFolders
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Each Track* property reads one bit of RepositoryActions. Its setter compares against the
        /// current bit first, so only a real change touches the flags.
        /// </summary>
        public bool TrackDeleted
        {
            get
            {
                return RepositoryActions.HasFlag(AlertRepositoryActionTypes.Deleted);

            }
            set
            {
                if(value != TrackDeleted)
                {
                    SetTrackFlag(value, AlertRepositoryActionTypes.Deleted);
                    OnPropertyChanged("TrackDeleted");
                }
            }
        }

        public bool TrackUpdated
        {
            get
            {
                return RepositoryActions.HasFlag(AlertRepositoryActionTypes.Updated);

            }
            set
            {
                if (value != TrackUpdated)
                {
                    SetTrackFlag(value, AlertRepositoryActionTypes.Updated);
                    OnPropertyChanged("TrackUpdated");
                }
            }
        }

        public bool TrackPublished
        {
            get
            {
                return RepositoryActions.HasFlag(AlertRepositoryActionTypes.Published);

            }
            set
            {
                if (value != TrackPublished)
                {
                    SetTrackFlag(value, AlertRepositoryActionTypes.Published);
                    OnPropertyChanged("TrackPublished");
                }
            }
        }

        /// <summary>
        /// Sets or clears only this bit. With Updated|Published stored, true for Deleted gives
        /// Updated|Published|Deleted, and false for Published leaves Updated.
        /// </summary>
        private void SetTrackFlag(bool value, AlertRepositoryActionTypes flag)
        {
            if (value)
                RepositoryActions |= flag;
            else
                RepositoryActions &= ~flag;
        }

        public AlertRepositoryActionTypes RepositoryActions
        {
            get { return GetValue<AlertRepositoryActionTypes>(); }
            set { SetValue(value); }
        }

        public string RepositoryPath
        {
            get { return GetValue<string>(); }
            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged("RepositoryPathText");
                }
            }
        }

        /// <summary>
        /// Resolves the folder's display name through the repository service on every read and
        /// blocks on the task's Result until it completes. RepositoryPath's setter raises this
        /// notification.
        /// </summary>
        public string RepositoryPathText
        {
            get
            {
                return _ctx.Repository.GetFolderNameAsync(_baseUrl, RepositoryPath).Result;
            }
        }

        public AlertCommentSubscriptionType CommentType
        {
            get { return GetValue<AlertCommentSubscriptionType>(); }
            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged("IsCommentSlice");
                }
            }
        }

        /// <summary>
        /// SetupFormats runs before the notifications, so the rebuilt dictionary and rewritten
        /// templates are in place when the bound wrappers are re-read.
        /// </summary>
        public AlertSubscriptionType SubscriptionType
        {
            get { return GetValue<AlertSubscriptionType>(); }
            set
            {
                if (SetValue(value))
                {
                    SetupFormats();
                    OnPropertyChanged("IsComments");
                    OnPropertyChanged("IsRepository");
                    OnPropertyChanged("SelectedAuthorTemplate");
                    OnPropertyChanged("SelectedContentTemplate");
                    OnPropertyChanged("SelectedTitleTemplate");
                }
            }
        }

        public AlertType AlertType
        {
            get { return GetValue<AlertType>(); }

            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged("IsRssFeed");
                    OnPropertyChanged("IsEmail");
                }
            }
        }

        /// <summary>
        /// The ConnectionChanged handler is attached in the constructor to the instance created
        /// there.
        /// </summary>
        CubeSliceViewModel _commentSlice;
        public CubeSliceViewModel CommentSlice
        {
            get { return _commentSlice; }
            set
            {
                if (CommentSlice != value)
                {
                    _commentSlice = value;
                    OnPropertyChanged("CommentSlice");
                }
            }
        }

        #region Computed Properties
        /// <summary>
        /// Helper/wrapper to allow binding against the AlertType property.
        /// </summary>
        public bool IsEmail
        {
            get { return AlertType == AlertType.Email; }
            // Only a true value acts and setting false is ignored, so the choice changes when the
            // other option is set to true.
            set { if (!IsEmail && value) AlertType = AlertType.Email; }
        }

        /// <summary>
        /// Helper/wrapper to allow binding against the AlertType property.
        /// </summary>
        public bool IsRssFeed
        {
            get { return AlertType == AlertType.RssFeed; }
            // Same rule as IsEmail: only true selects the RSS feed type.
            set { if (!IsRssFeed && value) AlertType = AlertType.RssFeed; }
        }
        #endregion

        #region Commands
        public ICommand BrowseRepo { get; set; }
        #endregion

        #region Event Handlers
        void OnBrowseRepo()
        {
            // Filled by the dialog's result callback; it stays null unless the selected item is a
            // folder item.
            RepositoryFolderItemViewModel sel = null;

            // The first callback configures the browser to list folders only, and the second reads
            // its selection. ok is a nullable bool, and only true counts as confirmation.
            var ok = FormExtensions.ShowDialog<IRepositoryBrowser>(f =>
            {
                f.ItemTypes = RepositoryItemTypes.None;
                f.FoldersOnly = true;
            },
            f =>
            {
                sel = f.SelectedItem as RepositoryFolderItemViewModel;
            });

            if (ok == true && sel != null)
            {
                RepositoryPath = sel.Path;
            }
        }

        void CommentSlice_ConnectionChanged(object sender, EventArgs e)
        {
            // Keeps the model's connection in step with the connection chosen in the slice editor.
            AlertSubscription.Connection = CommentSlice.Connection;
        }
        #endregion

        #region Computed Properties
        /// <summary>
        /// Helper/wrapper to allow binding against the AlertSubscriptionType property
        /// </summary>
        public bool IsRepository
        {
            get { return SubscriptionType == AlertSubscriptionType.Repository; }
        }

        /// <summary>
        /// Helper/wrapper to allow binding against the AlertSubscriptionType property
        /// </summary>
        public bool IsComments
        {
            get { return SubscriptionType == AlertSubscriptionType.Comments; }
        }

        /// <summary>
        /// Helper/wrapper to allow binding against the CommentType property
        /// </summary>
        public bool IsCommentSlice
        {
            get { return CommentType == AlertCommentSubscriptionType.Slice; }
        }


        public string Link
        {
            // Appends the value stored for this property directly to _baseUrl, with no separator
            // added.
            get { return _baseUrl + GetValue<string>(); }
        }

        public bool IsRepoPathSet
        {
            get { return _isRepoPathSet; }
            set
            {
                if (_isRepoPathSet != value)
                {
                    _isRepoPathSet = value;

                    // Switching off clears RepositoryPath, which also refreshes
                    // RepositoryPathText. Switching on leaves the path unchanged until the user
                    // browses.
                    if (!value)
                    {
                        RepositoryPath = null;
                    }

                    OnPropertyChanged("IsRepoPathSet");
                }
            }
        }
        bool _isRepoPathSet;
        #endregion

        internal override void OnPropertyChanged([CallerMemberName] string property = "")
        {
            base.OnPropertyChanged(property);
            // Every notification, whether for a user edit or a derived property, sets Updated on
            // the subscription.
            AlertSubscription.Updated = true;
        }
    }
}
