/*
 * Drives one row of a cube slice editor: a hierarchy picker and a member picker bound to the same
 * connection. SetContext preselects the hierarchy, either from a name or by resolving a worksheet
 * range, and stores the member to preselect. Assigning Hierarchy then loads that member or range
 * into the member picker and records whether the picker is connected. Changes flow outward as
 * events: HierarchyChanged with the old and new names, MemberSelected when the member picker's
 * value changes, and Deleted from the delete command, which the owning collection handles.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.ReportDefinition
{
    /// <summary>
    /// Provides the SlicerDialog for a single Hierarchy Slicer, capable of Range or Single selection.
    /// The Picked value is always returned as a *string*. This can be either a unique name or a textual
    /// representation of a range of values. When Converting to a CubeSlice, the CubeSlice is string only (for the v8 implementation).
    /// </summary>
    public class HierarchySliceViewModel : ViewModelBase
    {
        private IVariable<string> _selectedMember;   // To initialise the member picker with
        private string _hierarchy;
        private FormulaController _formulaController;
        private bool _hierarchiesShowNamedSets;
        private bool _canUserEditHierarchy = true;
        private bool _canUserPickRange;

        #region Ctor

        /// <summary>
        /// Both pickers start from the field defaults, so named sets and range picking are off
        /// until the owner sets them. Watching the hierarchy picker keeps Hierarchy in step with
        /// its selection.
        /// </summary>
        public HierarchySliceViewModel() : base(ServiceProvider.Current.GetInstance<ApplicationContext>())
        {
            MemberSearch = new RelayCommand(DoMemberSearch);
            MemberDelete = new RelayCommand(DoMemberDelete);
            HierarchyPicker = new HierarchyPickerViewModel(ServiceProvider.Current.GetInstance<ApplicationContext>());
            HierarchyPicker.PropertyChanged += UpdateHierarchyForChildViewModels;
            MemberPicker = new MemberPickerViewModel(Context, null) { CanUserPickRange = CanUserPickRange };
            ((OlapTree)MemberPicker.TreeBuilder).Options.HierarchiesShowNamedSets = HierarchiesShowNamedSets;
            MemberPicker.PropertyChanged += MemberPicker_PropertyChanged;
        }

        #endregion

        #region Properties
        #region Hierarchy
        public string Hierarchy
        {
            get { return _hierarchy; }
            set
            {
                // The equality check makes a repeated assignment of the same name do nothing, such
                // as when the picker echoes back a value that SetContext has just set.
                if (Hierarchy != value)
                {
                    var oldHierarchy = _hierarchy;
                    _hierarchy = value;
                    OnPropertyChanged("Hierarchy");
                    // The owner hears about the change before the member picker is reloaded, so it
                    // can move the Slice entry from the old name to the new one.
                    OnHierarchyChanged(oldHierarchy, _hierarchy);
                    if (!string.IsNullOrEmpty(_hierarchy))
                    {
                        bool isConnected = true;
                        // With no stored member, the picker starts on the hierarchy's default
                        // member.
                        MemberSelection sel = new MemberSelection(new DefaultMember());
                        if (_selectedMember != null)
                        {
                            if (_selectedMember is StringVariable)
                            {
                                Member selmember = null;
                                try
                                {
                                    // If the member can't be resolved, a placeholder is shown
                                    // instead, with the unique name as its caption. Only a
                                    // MetadataException leaves the picker marked as connected.
                                    selmember = _ctx.DataEngine.InitMember(Connection, _selectedMember.Value);
                                }
                                catch (Exception mex)
                                {
                                    selmember = new Member {UniqueName = _selectedMember.Value, 
                                        Caption = _selectedMember.Value};
                                    isConnected = mex is MetadataException;
                                }
                                sel = new MemberSelection(selmember);
                            }
                            else if (_selectedMember is StringRangeVariable)
                                sel = new MemberSelection(new RangeSelectionItem(((RangeContainer)_selectedMember).Range));
                        }
                        Dimension hierarchyToSet = null;
                        try
                        {
                            // A failure here overwrites isConnected by the same MetadataException
                            // rule, and the raw name is used in place of the resolved unique name.
                            // On success, isConnected keeps the value left by the member lookup.
                            hierarchyToSet = _ctx.DataEngine.InitDimension(Connection, Hierarchy);
                        }
                        catch (Exception hex)
                        {
                            isConnected = hex is MetadataException;
                        }
                        MemberPicker.SetDimension(hierarchyToSet?.UniqueName ?? Hierarchy, sel);
                        MemberPicker.IsConnected = isConnected;
                    }
                    else
                        MemberPicker.IsConnected = false;
                }
            }
        }
        #endregion
        #region Events
        public event EventHandler<EventArgs<Tuple<string, string>>> HierarchyChanged;
        private void OnHierarchyChanged(string oldvalue, string newvalue)
        {
            HierarchyChanged?.Invoke(this, new EventArgs<Tuple<string, string>>(new Tuple<string, string>(oldvalue, newvalue)));
        }


        private void UpdateHierarchyForChildViewModels(object sender, PropertyChangedEventArgs e)
        {
            // A null property name means all properties changed, so it is treated like a
            // SelectedHierarchy change.
            if (e.PropertyName == "SelectedHierarchy" || e.PropertyName == null)
            {
                UpdateHierarchyForChildViewModels();
            }
        }

        private void UpdateHierarchyForChildViewModels()
        {
            Hierarchy = HierarchyPicker.SelectedHierarchy;
        }

        public event EventHandler MemberSelected;
        private void MemberPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Relayed as MemberSelected; the owner reads the picker's current selection when it
            // handles the event.
            if (e.PropertyName == "SelectedValue" || e.PropertyName == null)
            {
                MemberSelected?.Invoke(this, new EventArgs());
            }
        }
        #endregion

        public Connection Connection { get; private set; }
        #region HierarchyPicker
        public HierarchyPickerViewModel HierarchyPicker { get; }
        #endregion

        #region MemberPicker
        public MemberPickerViewModel MemberPicker { get; }
        #endregion
        #endregion
        #region Methods
        public void SetContext(Connection conn, IVariable<string> hierarchy, IVariable<string> member, string[] includedHierarchies, string[] excludedHierarchies)
        {
            // The connection is stored first because the Hierarchy setter below uses it.
            Connection = conn;
            // Setup Hierarchy picker
            HierarchyPicker.SetContext(conn, includedHierarchies, excludedHierarchies);
            // Setup Member Picker
            MemberPicker.SetConnection(conn);

            // Preselect the Hierarchy and (Member or Range)
            if (hierarchy != null && !string.IsNullOrEmpty(hierarchy.Value))
            {
                // The member must be stored before Hierarchy is assigned, because the setter reads
                // it to preselect the member. When no hierarchy is given, the pickers are reset
                // but Hierarchy keeps its value.
                _selectedMember = member;
                // A range hierarchy is read from a worksheet cell. The picker switches to range
                // mode, and the formula controller, created on first use, resolves the cell to a
                // hierarchy name. If that name can't be resolved to a dimension, Hierarchy becomes
                // null and the member picker ends up not connected.
                if (hierarchy is StringRangeVariable)
                {
                    HierarchyPicker.SetRange(((StringRangeVariable)hierarchy).Range);
                    HierarchyPicker.UseRange = true;
                    if (_formulaController == null)
                        _formulaController = new FormulaController(DataEngine, Workbook);
                    string odp = _formulaController.GetHierarchyUniqueNameFromCell(conn, ((StringRangeVariable)hierarchy).Range);
                    try
                    {
                        Dimension dim = DataEngine.InitDimension(Connection, odp);
                        Hierarchy = dim.UniqueName;
                    }
                    catch
                    {
                        Hierarchy = null;
                    }
                }
                else
                {
                    // Hierarchy is assigned before the picker's selection, so if the picker
                    // reports the change back, the setter sees the same value and returns.
                    HierarchyPicker.SelectedHierarchy = Hierarchy = hierarchy.Value;
                    HierarchyPicker.UseRange = false;
                }
            }
        }

        public bool CanUserEditHierarchy
        {
            get { return _canUserEditHierarchy; }
            set
            {
                if (value != CanUserEditHierarchy)
                {
                    _canUserEditHierarchy = value;
                    OnPropertyChanged("CanUserEditHierarchy");
                }
            }
        }
        //
        //  Options.ShowNamedSets
        //
        public bool HierarchiesShowNamedSets
        {
            get { return _hierarchiesShowNamedSets; }
            set
            {
                if (value != HierarchiesShowNamedSets)
                {
                    _hierarchiesShowNamedSets = value;
                    // The member picker's tree options are kept in step, so named sets appear or
                    // disappear there too.
                    if (MemberPicker != null)
                        ((OlapTree)MemberPicker.TreeBuilder).Options.HierarchiesShowNamedSets = value;
                    OnPropertyChanged("HierarchiesShowNamedSets");
                }
            }
        }

        // Can User Pick Range or just single member
        public bool CanUserPickRange
        {
            get { return _canUserPickRange; }
            set
            {
                if (value != CanUserPickRange)
                {
                    _canUserPickRange = value;
                    // The member picker gets the same value, so it allows range picking or
                    // restricts to single members to match.
                    if (MemberPicker != null)
                        MemberPicker.CanUserPickRange = value;

                    OnPropertyChanged("CanUserPickRange");
                }
            }
        }
    #endregion

    #region Commands
        public ICommand MemberSearch { get; private set; }
        public ICommand MemberDelete { get; private set; }

        private void DoMemberSearch(object obj)
        {
            string selection = null;
            // The search dialog is limited to single members of the currently selected hierarchy.
            // Only the first selected member is kept, and nothing happens if the dialog yields
            // none.
            FormExtensions.ShowDialog<IMemberSearch>(f =>
            {
                f.SingleMembersOnly = true;
                f.SetContext(Connection, DataEngine.InitDimension(Connection, HierarchyPicker.SelectedHierarchy));
            }, f => selection = f.SelectedMembers?.FirstOrDefault(), null, null);

            if (selection != null)
                MemberPicker.MemberSelected(selection);
        }



        public event EventHandler Deleted;

        protected void OnDeleted()
        {
            Deleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only raises Deleted; removing the row is left to whoever handles the event.
        /// </summary>
        private void DoMemberDelete(object obj)
        {
            OnDeleted();
        }

        #endregion
    }
}
