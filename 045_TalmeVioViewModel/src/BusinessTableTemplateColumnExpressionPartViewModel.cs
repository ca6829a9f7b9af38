/*
 * Edits one expression part of a business table template column. The constructor binds the part as
 * the editing object, and SetColumnSlice splits the part's stored slice in two: a calculation
 * member chosen on the last column hierarchy, and the remaining custom slice dimensions. The view
 * then edits CalculationMember, CalculationSlice, UseCustomSlice and SelectedCalculationType; the
 * last of these writes straight through to the part. AcceptEdit rebuilds the part's slice from the
 * member picker and the slice editor before calling the base accept.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using System;

namespace TalmeVio.ViewModel
{
    public class BusinessTableTemplateColumnExpressionPartViewModel : SerialisableObjectViewModelBase
    {
        #region Constructors

        public BusinessTableTemplateColumnExpressionPartViewModel(ApplicationContext ctx, BusinessTableTemplateViewModel table, BusinessTableTemplateColumnViewModel column, BusinessTableTemplateColumn.ExpressionPart exprPart)
            : base(ctx)
        {
            _table = table;
            _column = column;

            EditingObject = exprPart;

            // Runs last because it reads _table, _column and ExpressionPart, which are all
            // assigned above.
            SetColumnSlice();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The <see cref="Model.BusinessTableTemplateColumn.ExpressionPart">ExpressionPart</see> the object is bound to
        /// </summary>
        public BusinessTableTemplateColumn.ExpressionPart ExpressionPart
        {
            get { return (BusinessTableTemplateColumn.ExpressionPart)EditingObject; }
        }

        public string Caption { get; internal set; } = null;

        /// <summary>
        /// The <see cref="List{T}">list</see> of calculation types
        /// </summary>
        public List<ListItemViewModel<MdxCalculationTemplate.Types?>> CalculationTypes { get; private set; } = null;

        public ListItemViewModel<MdxCalculationTemplate.Types?> SelectedCalculationType
        {
            // Matches by calculation value, so a part whose Calculation is null resolves to the
            // blank first entry of CalculationTypes.
            get { return CalculationTypes.FirstOrDefault(ct => ct.Value == ExpressionPart.Calculation); }
            set
            {
                // Compares against the item currently found, so reselecting the same entry neither
                // writes the model nor raises a change.
                if (value != SelectedCalculationType)
                {
                    ExpressionPart.Calculation = value.Value;

                    OnPropertyChanged(nameof(SelectedCalculationType));
                }
            }
        }

        /// <summary>
        /// Indicates if the rule uses a custom slice
        /// </summary>
        public bool UseCustomSlice
        {
            get { return _useCustomSlice; }

            set
            {
                if (value != _useCustomSlice)
                {
                    _useCustomSlice = value;

                    OnPropertyChanged(nameof(UseCustomSlice));
                }
            }
        }

        /// <summary>
        /// The <see cref="MemberPickerViewModel">calculation member picker</see>
        /// </summary>
        public MemberPickerViewModel CalculationMember
        {
            get { return _calculationMember; }

            set
            {
                if (value != CalculationMember)
                {
                    _calculationMember = value;

                    OnPropertyChanged(nameof(CalculationMember));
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
        /// Can be called again after construction, and each call replaces CalculationMember,
        /// CalculationSlice and CalculationTypes with new instances and recomputes UseCustomSlice.
        /// </summary>
        internal void SetColumnSlice()
        {
            var columnHiers = _table.Report.Columns.Children.Select(_table.GetHierarchyUniqueName).ToArray();

            // The last column hierarchy is the one the calculation member is picked on; for
            // example, columns mapped to A and B give B, and no columns give null.
            var calculationHierarchy = columnHiers.LastOrDefault();

            var calculationDimension = ExpressionPart.Slice.Where(s => s.UniqueName == calculationHierarchy).FirstOrDefault();

            // Stored slice dimensions on any column hierarchy are left out of the custom slice.
            // With columns A and B and a stored slice of B and C, only C becomes a slice variable,
            // while B seeds the member picker.
            var slice = ExpressionPart.Slice.Where(s => !columnHiers.Contains(s.UniqueName)).Select(s => s.UniqueName).ToArray();

            var sliceVariables = _column.GetSlice(slice, CalculationSlice, ExpressionPart.Slice);

            CalculationMember = new MemberPickerViewModel(Context, _table.Report.Connection);

            CalculationMember.CanUserPickRange = true;
            CalculationMember.OptionsUpdated += SetMemberPickerOptions;
            // The picker starts on the first member selection stored for that hierarchy, or on
            // none when the part has no slice entry for it.
            CalculationMember.SetDimension(calculationHierarchy, calculationDimension?.MemberSelections?.FirstOrDefault());

            CalculationSlice = new CubeSliceViewModel(Context, _table.Report.Connection, sliceVariables, null, null, false, true, true, true, true, true, false);

            // The first entry carries a null value and stands for no calculation.
            CalculationTypes = new List<ListItemViewModel<MdxCalculationTemplate.Types?>>()
            {
                new ListItemViewModel<MdxCalculationTemplate.Types?>(Context, GetString(""), null),
                new ListItemViewModel<MdxCalculationTemplate.Types?>(Context, GetString($"MdxCalculationTemplateType_{MdxCalculationTemplate.Types.PreviousYear}"), MdxCalculationTemplate.Types.PreviousYear),
                new ListItemViewModel<MdxCalculationTemplate.Types?>(Context, GetString($"MdxCalculationTemplateType_{MdxCalculationTemplate.Types.YearToDate}"), MdxCalculationTemplate.Types.YearToDate),
                new ListItemViewModel<MdxCalculationTemplate.Types?>(Context, GetString($"MdxCalculationTemplateType_{MdxCalculationTemplate.Types.PreviousYearToDate}"), MdxCalculationTemplate.Types.PreviousYearToDate),
            };

            // Custom slice mode starts on only when at least one stored dimension lies outside the
            // column hierarchies.
            UseCustomSlice = CalculationSlice.Count > 0;
        }

        public override void AcceptEdit()
        {
            // The slice is rebuilt from scratch, so the calculation member's dimension always
            // comes first and earlier entries do not survive.
            ExpressionPart.Slice.Clear();

            var measDim = _column.CreateSliceDimension(CalculationMember);

            ExpressionPart.Slice.Add(measDim);

            // With UseCustomSlice off, the rows in CalculationSlice are dropped and only the
            // member dimension is stored. Rows for which CreateSliceDimension returns null are
            // skipped, so three rows with one null give three entries in total.
            if (UseCustomSlice)
            {
                for (int i = 0; i < CalculationSlice.Count; i++)
                {
                    var dim = _column.CreateSliceDimension(CalculationSlice[i]);

                    if (dim != null)
                    {
                        ExpressionPart.Slice.Add(dim);
                    }
                }
            }

            base.AcceptEdit();
        }

        /// <summary>
        /// Forwards picker option updates to the static handler on BusinessTableTemplateViewModel,
        /// so that option logic lives in one place.
        /// </summary>
        private static void SetMemberPickerOptions(object sender, EventArgs<View.OlapNodeOptions> e)
        {
            BusinessTableTemplateViewModel.SetMemberPickerOptions(e.Data);
        }

        #endregion Methods

        /// <summary>
        /// Both references are set once in the constructor and read by SetColumnSlice and
        /// AcceptEdit.
        /// </summary>
        private BusinessTableTemplateViewModel _table;

        private BusinessTableTemplateColumnViewModel _column;

        private bool _useCustomSlice = false;

        private MemberPickerViewModel _calculationMember;

        private CubeSliceViewModel _calculationSlice;
    }
}
