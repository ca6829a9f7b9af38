/*
 * Lets the user choose, for one rule type, either a member named by the workbook's cube-scoped
 * business rules on a hierarchy, or a member or range from a member picker, plus an optional
 * custom slice. The constructor loads the rule members, builds the picker and restores any earlier
 * choice for this rule type from the passed dictionary. IsRuleMember and IsPickerMember are two
 * views of one flag, and that flag decides which source GetSelectionAndSlice reads.
 * GetSelectionAndSlice returns null when nothing has been chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel
{
    public class RuleSelection : ViewModelBase
    {
        #region Constructors

        public RuleSelection(ApplicationContext ctx, Connection conn, RuleTypes ruleType, string hierarchy, Dictionary<RuleTypes, BusinessTableTemplateRuleSelection> selectedRules)
            : base(ctx)
        {
            Type = ruleType;
            Caption = GetString($"RuleTypes_{ruleType.ToString()}");

            var rules = MembersFromRules(conn, ruleType, hierarchy);

            // ToList runs the lazy query from MembersFromRules once, so metadata lookups are not
            // repeated each time RuleMembers is read.
            RuleMembers = rules.ToList();

            // Defaults to the first rule member by caption, or to null when no rule names a member
            // on this hierarchy.
            SelectedRuleMember = RuleMembers.FirstOrDefault();

            SelectedPickerMember = new MemberPickerViewModel(Context, conn);

            SelectedPickerMember.CanUserPickRange = true;
            SelectedPickerMember.IsSingleSelect = true;
            SelectedPickerMember.OptionsUpdated += SetMemberPickerOptions;

            SelectedPickerMember.SetDimension(hierarchy, null);

            // Without a stored selection, rule mode is chosen whenever rule members exist and
            // picker mode otherwise.
            IsRuleMember = SelectedRuleMember != null;

            Dictionary<string, IVariable<string>> slice;

            if (selectedRules.TryGetValue(ruleType, out BusinessTableTemplateRuleSelection sel))
            {

                // A range item whose RangeIsOK is false falls through to the branch below and is
                // treated like a member matched by unique name.
                if (sel.Item is RangeSelectionItem rsItem && rsItem.RangeIsOK)
                {
                    SelectedPickerMember.SetRange(rsItem.Range);

                    IsRuleMember = false;
                }
                else
                {
                    // A stored member that is among the rule members switches to rule mode;
                    // otherwise the member is tried in the picker.
                    var ruleItem = RuleMembers.FirstOrDefault(rm => rm.UniqueName == sel.Item.UniqueName);

                    if (ruleItem != null)
                    {
                        SelectedRuleMember = ruleItem;

                        IsRuleMember = true;
                    }
                    else
                    {
                        // If the picker throws MetadataException for the stored name, the
                        // exception is ignored and IsRuleMember keeps the default set above.
                        try
                        {
                            SelectedPickerMember.MemberSelected(sel.Item.UniqueName);

                            IsRuleMember = false;
                        }
                        catch (MetadataException) { }
                    }
                }

                // The stored slice dimensions are turned into variables for the slice editor,
                // keyed by their unique names.
                slice = BusinessTableTemplateViewModel.GetSlice(DataEngine, conn, sel.Slice.Select(d => d.UniqueName), CalculationSlice, sel.Slice);
            }
            else
            {
                // Without a stored selection the slice starts empty, which leaves UseCustomSlice
                // false below.
                slice = new Dictionary<string, IVariable<string>>();
            }
            
            CalculationSlice = new CubeSliceViewModel(Context, conn, slice, null, null, false, true, true, true, true, true, false);
            // Custom slice mode starts on only when the restored slice has at least one dimension.
            UseCustomSlice = CalculationSlice.Count > 0;
        }

        #endregion Constructors

        #region Properties

        public RuleTypes Type { get; private set; }

        public string Caption { get; private set; }

        /// <summary>
        /// The query is lazy and runs when enumerated. Only rules whose scope is an ICubeRuleScope
        /// contribute, and their member lists are merged. Distinct keeps one entry for a member
        /// named by several rules. Members whose properties throw MetadataException are dropped
        /// instead of failing the whole list, and the rest are ordered by MEMBER_CAPTION.
        /// </summary>
        private IEnumerable<MemberViewModel> MembersFromRules(Connection conn, RuleTypes ruleType, string hierarchy)
        {
            return
                Workbook.BusinessRuleManager.FindRules(DataEngine, conn, ruleType, hierarchy)
                .Where(r => r.Scope is ICubeRuleScope)
                .Select(r => r.Scope.GetMemberList(DataEngine, conn))
                .SelectMany(x => x)
                .Distinct()
                .Select(un =>
                {
                    try
                    {
                        return DataEngine.GetMemberProps(conn, un);
                    }
                    catch (MetadataException)
                    {
                        return null;
                    }
                })
                .Where(props => props != null)
                .OrderBy(props => props["MEMBER_CAPTION"])
                .Select(meta => new MemberViewModel(Context, null, conn, meta));
        }

        /// <summary>
        /// Indicates if the selected member is the rule members
        /// </summary>
        public bool IsRuleMember
        {
            get
            {
                return _isRuleMember;
            }

            set
            {
                // Raises both notifications because IsPickerMember is derived from the same field.
                if (value != IsRuleMember)
                {
                    _isRuleMember = value;

                    OnPropertyChanged(nameof(IsRuleMember));
                    OnPropertyChanged(nameof(IsPickerMember));
                }
            }
        }

        /// <summary>
        /// Indicates if the selected member is picked manually using the member picker
        /// </summary>
        public bool IsPickerMember
        {
            get { return !IsRuleMember; }

            // Setting either property flips the shared flag, so a view can bind two exclusive
            // options to the pair.
            set { IsRuleMember = !value; }
        }

        /// <summary>
        /// Indicates if the rule has any rule members
        /// </summary>
        public bool HasRules
        {
            // With one rule member, HasRules is true and HasMultipleRules is false; with none,
            // both are false.
            get { return RuleMembers.Count > 0; }
        }

        /// <summary>
        /// Indicates if there are multiple rule members
        /// </summary>
        public bool HasMultipleRules
        {
            get { return RuleMembers.Count > 1; }
        }

        /// <summary>
        /// The <see cref="List{MemberViewModel}">list</see> of memebrs used in the rule
        /// </summary>
        public List<MemberViewModel> RuleMembers
        {
            get { return _ruleMembers; }

            private set
            {
                if (value != RuleMembers)
                {
                    _ruleMembers = value;

                    OnPropertyChanged(nameof(RuleMembers));
                }
            }
        }

        /// <summary>
        /// The <see cref="MemberViewModel">member</see> selected from the rule members
        /// </summary>
        public MemberViewModel SelectedRuleMember
        {
            get { return _selectedRuleMember; }

            set
            {
                if (value != _selectedRuleMember)
                {
                    _selectedRuleMember = value;

                    OnPropertyChanged(nameof(SelectedRuleMember));
                }
            }
        }

        /// <summary>
        /// The <see cref="MemberPickerViewModel">memebr picker</see>
        /// </summary>
        public MemberPickerViewModel SelectedPickerMember { get; set; }

        /// <summary>
        /// Indicates if the rule uses a custom slice
        /// </summary>
        public bool UseCustomSlice
        {
            get { return _useCustomSlice; }

            set
            {
                if (value != UseCustomSlice)
                {
                    _useCustomSlice = value;

                    OnPropertyChanged(nameof(UseCustomSlice));
                }
            }
        }

        /// <summary>
        /// The <see cref="CubeSliceViewModel">slice</see> for the rule
        /// </summary>
        public CubeSliceViewModel CalculationSlice
        {
            get { return _calculationSlice; }

            private set
            {
                if (value != CalculationSlice)
                {
                    _calculationSlice = value;

                    OnPropertyChanged(nameof(CalculationSlice));
                }
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Checks sources in a fixed order: the rule member in rule mode, then a picker range, then
        /// a picked member name. An empty picker yields null.
        /// </summary>
        private SelectionItem GetSelection(Connection conn)
        {
            if (IsRuleMember)
            {
                return DataEngine.InitMember(conn, SelectedRuleMember.UniqueName);
            }
            else if (SelectedPickerMember.UseRange)
            {
                return new RangeSelectionItem(SelectedPickerMember.Range);
            }
            else if (!SelectedPickerMember.SelectedUniqueName.IsNullOrEmpty())
            {
                return DataEngine.InitMember(conn, SelectedPickerMember.SelectedUniqueName);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null rather than a selection with an empty item when GetSelection finds nothing,
        /// so callers must handle null.
        /// </summary>
        public BusinessTableTemplateRuleSelection GetSelectionAndSlice(Connection conn)
        {
            var selection = GetSelection(conn);

            if (selection == null)
            {
                return null;
            }

            var brs = new BusinessTableTemplateRuleSelection(selection);

            // Slice dimensions are added only in custom slice mode, and rows for which
            // CreateSliceDimension returns null are skipped.
            if (UseCustomSlice)
            {
                for (int i = 0; i < CalculationSlice.Count; i++)
                {
                    var dim = BusinessTableTemplateViewModel.CreateSliceDimension(DataEngine, conn, CalculationSlice[i]);

                    if (dim != null)
                    {
                        brs.Slice.Add(dim);
                    }
                }
            }

            return brs;
        }

        /// <summary>
        /// Forwards picker option updates to the static handler on BusinessTableTemplateViewModel.
        /// </summary>
        private static void SetMemberPickerOptions(object sender, EventArgs<OlapNodeOptions> e)
        {
            BusinessTableTemplateViewModel.SetMemberPickerOptions(e.Data);
        }

        #endregion Methods

        #region Fields

        /// <summary>
        /// Backing field shared by IsRuleMember and IsPickerMember.
        /// </summary>
        private bool _isRuleMember;

        private MemberViewModel _selectedRuleMember;

        private List<MemberViewModel> _ruleMembers;

        private bool _useCustomSlice;

        private CubeSliceViewModel _calculationSlice;

        #endregion Fields
    }
}
