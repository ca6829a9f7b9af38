/*
 * Edits one external data source for a workbook. It exposes the source's type, path, container,
 * connection string and Sharepoint details as bindable properties, and holds a list of worksheets
 * or tables the user can tick. The constructor fills Worksheets from the model's SourceSheets when
 * the type allows picking sheets; otherwise it takes the first sheet as DestSheet. UpdateSheets
 * fetches the sheet list again from ExternalSourceController and keeps earlier ticks. Refresh
 * reimports from a new ExternalSource built from the current values, and AcceptEdit writes the
 * sheet choice back into Source. Setting Type, Path, Container or ConnectionString raises change
 * notices for the properties computed from them.
 */
using System.IO;
using TalmeVio.Data;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Model;
using System.Threading.Tasks;
using TalmeVio.Model.ExternalSource;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class ExternalSourceViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// Backing flag for LoadingSheets; it is true only while UpdateSheets awaits the sheet
        /// list.
        /// </summary>
        private bool _loadingSheets = false;
        private bool _isExpanded = false;
        /// <summary>
        /// Backing field for DestSheet, the single sheet used when CanPickSheet is false.
        /// </summary>
        private string _destSheet;

        public ExternalSourceViewModel(ApplicationContext ctx, ExternalSource source)
            : base(ctx, source)
        {
            // EditingObject and Source are the same model object, so AcceptEdit writes the sheet
            // list into the object this editor was opened on.
            EditingObject = source;
            Source = source;

            Worksheets = new ObservableCollectionEx<ListItemViewModelBase>();
            // Every sheet stored in the model starts ticked, so the saved selection shows when the
            // editor opens.
            if (CanPickSheet)
            {
                foreach (string ws in source.SourceSheets)
                {
                    Worksheets.Add(new ListItemViewModelBase(ctx, ws) { IsSelected = true });
                }
            }
            else
            {
                // Only the first stored sheet is kept for FileSystem sources; DestSheet stays null
                // when the model has no sheets.
                DestSheet = source.SourceSheets.FirstOrDefault();
            }

            SetConnectionString = new RelayCommand(_ => OnSetConnectionString());

            // The list starts with only the stored path, so the current value can be shown before
            // UpdatePathOptions loads other choices.
            PathOptions = new ObservableCollection<string> { source.Path };

            // Ticking or unticking any item raises a SelectedSheets notice through this handler,
            // so the summary text follows the checkboxes.
            Worksheets.ItemPropertyChanged += Worksheets_ItemPropertyChanged;
            Refresh = new AsyncCommand(_ => OnRefresh());
        }

        /// <summary>
        /// Reimport the data associated with this source
        /// </summary>
        private async Task OnRefresh()
        {
            // The reimport uses a new ExternalSource built from the edited values, so unsaved
            // edits take effect while Source itself stays unchanged until AcceptEdit.
            ExternalSourceController eSource = new ExternalSourceController(Workbook, ApplicationContext.IsWeb);
            ExternalSource externalSource = new ExternalSource();
            
            externalSource.Type = Type;
            externalSource.Path = Path;
            externalSource.ConnectionString = ConnectionString;
            externalSource.Container = Container;
            externalSource.SiteUrl = SiteUrl;
            externalSource.Tenant = Tenant;
            // Only ticked worksheets are passed; for FileSystem sources Worksheets is not filled
            // by the constructor, so the list can be empty.
            externalSource.SourceSheets.AddRange(Worksheets.Where(ws => ws.IsSelected).Select(w => w.Name));
            await eSource.UpdateSource(externalSource);
        }

        /// <summary>
        /// Update the SelectedSheets property whenever any change to the selections is made
        /// </summary>
        private void Worksheets_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property of the item may have changed, so
            // it is treated as a possible selection change too.
            if (e.PropertyName == "IsSelected" || string.IsNullOrEmpty(e.PropertyName))
            {
                OnPropertyChanged("SelectedSheets");
            }
        }

        /// <summary>
        /// Write the actual values entered here, for example SourceSheets, back to the model
        /// </summary>
        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // The list is cleared first, so sheets that were unticked are dropped. It is then
            // refilled either from the ticked items or from DestSheet alone.
            Source.SourceSheets.Clear();
            if (CanPickSheet)
            {
                foreach (var ws in Worksheets.Where(w => w.IsSelected))
                {
                    Source.SourceSheets.Add(ws.Name);
                }
            }
            else
            {
                Source.SourceSheets.Add(DestSheet);
            }
        }

        /// <summary>
        /// True while we are getting the sheets
        /// </summary>
        public bool LoadingSheets
        {
            get { return _loadingSheets; }

            set
            {
                if (_loadingSheets != value)
                {
                    _loadingSheets = value;
                    OnPropertyChanged("LoadingSheets");
                }
            }
        }

        /// <summary>
        /// Connect to the data source and fire off the async task to get the worksheets/tables. Add them to our ws collection 
        /// </summary>
        public async Task<bool> UpdateSheets()
        {
            try
            {
                // Set before the await so the view can show that loading is in progress.
                LoadingSheets = true;

                // For Sharepoint, Tenant and SiteUrl are passed in the places of the connection
                // string and the container.
                List<string> newSheets = await ExternalSourceController.GetWorksheets(Type, Path, (Type == ExternalSource.ExternalSourceTypes.Sharepoint) ? Tenant : ConnectionString, (Type == ExternalSource.ExternalSourceTypes.Sharepoint) ? SiteUrl : Container);
                // The ticked names are saved before Clear, and each new sheet is ticked if its
                // name matches one of them ignoring case. For example, a tick on "Sales" keeps
                // "SALES" ticked.
                List<string> existingSelection = Worksheets.Where(w => w.IsSelected).Select(w => w.Name).ToList();

                Worksheets.Clear();

                foreach (string ws in newSheets)
                {
                    Worksheets.Add(new ListItemViewModelBase(_ctx, ws) { IsSelected = existingSelection.Contains(ws, StringComparer.InvariantCultureIgnoreCase) });
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and not rethrown; if GetWorksheets throws, Clear
                // has not run yet and the old list stays.
                ex.MessageBox();
            }

            // Reset after the try/catch so the flag is cleared on both paths; the method returns
            // true whether or not the fetch failed.
            LoadingSheets = false;
            return true;
        }

        private void OnSetConnectionString()
        {
            // ConnectionString changes only when the dialog returns true; cancelling keeps the old
            // value.
            var newConnString = string.Empty;
            if (FormExtensions.ShowDialog<ITextPrompt>(
                f =>
                {
                    f.Title = TextResources.GetString("ExternalSourceConnString");
                }, 
                frm => 
                { 
                    newConnString = frm.Text; 
                }) == true)
            {
                ConnectionString = newConnString;
            }
        }

        public ExternalSource Source { get; private set; }

        #region External Source Properties

        public ExternalSource.ExternalSourceTypes Type
        {
            get => GetValue<ExternalSource.ExternalSourceTypes>();
            set
            {
                // The dependent notices are raised only when SetValue reports a change, because
                // every listed property is computed from Type.
                if (SetValue(value))
                {
                    OnPropertyChanged("Caption");
                    OnPropertyChanged("ShowConnectionString");
                    OnPropertyChanged("PathOptions");
                    OnPropertyChanged("CanPickPath");
                    OnPropertyChanged("CanPickSheet");
                    OnPropertyChanged("ShowContainer");
                    OnPropertyChanged("IsSharepoint");
                }
            }
        }

        public bool IsSharepoint => Type == ExternalSource.ExternalSourceTypes.Sharepoint;

        public ObservableCollectionEx<ListItemViewModelBase> Worksheets { get; set; }

        /// <summary>
        /// True if the controls area expander is showing
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        public string Path
        {
            get { return GetValue<string>(); }
            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged("Caption");
                }
            }
        }

        public string Container
        {
            get { return GetValue<string>(); }
            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged("PathOptions");
                }
            }
        }

        public bool ShowContainer => Type == ExternalSource.ExternalSourceTypes.AzureBlob;

        public bool ShowConnectionString => Type == ExternalSource.ExternalSourceTypes.AzureBlob;

        /// <summary>
        /// True for sources that will have worksheets/tables to select from - not supported for CSV
        /// </summary>
        public bool CanPickSheet => Type != ExternalSource.ExternalSourceTypes.FileSystem;

        public bool CanPickPath => Type == ExternalSource.ExternalSourceTypes.AzureBlob;

        /// <summary>
        /// Match the selected sheets/tables with the checkboxes as they are clicked
        /// </summary>
        public string SelectedSheets => string.Join(", ", Worksheets?.Where(w => w.IsSelected).Select(w => w.Name));

        /// <summary>
        /// The paths to present as options for this connection type
        /// </summary>
        public ObservableCollection<string> PathOptions { get; private set; }

        /// <summary>
        /// Path is read before the options are cleared and set back afterwards. Only AzureBlob
        /// sources get options from the controller; for other types the list is left empty.
        /// </summary>
        public void UpdatePathOptions()
        {
            string currentPath = Path;
            PathOptions.Clear();
            if (Type == ExternalSource.ExternalSourceTypes.AzureBlob)
            {
                this.PathOptions.AddRange(ExternalSourceController.GetPathOptions(ConnectionString, Container).ToList());
            }
            Path = currentPath;
        }

        public string DestSheet
        {
            get { return _destSheet; }
            set
            {
                if (_destSheet != value)
                {
                    _destSheet = value;
                    OnPropertyChanged("DestSheet");
                }
            }
        }

        public string Tenant
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string SiteUrl
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ConnectionString
        {
            get { return GetValue<string>(); }
            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged("PathOptions");
                }
            }
        }

        /// <summary>
        /// Built from Source.Path, the stored model path, not from the edited Path property, so it
        /// reads as the enum name, a colon and the stored path.
        /// </summary>
        public string Caption => Type.ToString() + ": " + Source?.Path;

        public ICommand SetConnectionString { get; set; }
        #endregion
        public ICommand Refresh { get; set; }
    }
}
