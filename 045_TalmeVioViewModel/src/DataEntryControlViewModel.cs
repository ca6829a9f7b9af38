/*
 * Backs the control for one data-entry cell of a table, with behaviour set by its column's
 * restriction type. For a date column, a click opens a date picker dialog and writes the confirmed
 * date into the cell. For a slicer column, SlicerSelectionChanged hands the slicer's first
 * selected member and the cell to TableDataEntryController.
 */
namespace TalmeVio.ViewModel
{
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Input;

    using Serilog;

    using TalmeVio.Controller;
    using TalmeVio.Core;
    using TalmeVio.Data;
    using TalmeVio.Extensions;
    using TalmeVio.Model;
    using TalmeVio.View;
    using TalmeVio.ViewModel.Forms;

    public class DataEntryControlViewModel : ResizeableControlViewModel
    {
        private Model.Range _cell;
        private Color _backColour;

        public TableDataEntryController Controller { get; private set; }

        /// <summary>
        /// BackColour is copied from the cell once here; later changes to the cell's colour are not
        /// picked up.
        /// </summary>
        public DataEntryControlViewModel(ApplicationContext ctx,TableDataEntryController ctrl, TableDataEntryColumnOptions columnSettings,
                                         Model.Range cell, DimensionSlicerViewModel slicerViewModel) : base(ctx)
        {
            this.ColumnSettings = columnSettings;
            BackColour = cell.BackColor;
            Clicked = new RelayCommand((_) => OnClicked());
            _cell = cell;
            DimensionSlicer = slicerViewModel;
            Controller = ctrl;
        }

        private void OnClicked()
        {
            // Clicks on any cell other than a date cell do nothing.
            if (IsDatePicker)
            {
                DateTime selectedDate = DateTime.Now;

                // The picker opens on today's date with no lower or upper limit.
                var setContextAction = new Action<IDataEntryDatePicker>(
                                f => f.SetContext(DateTime.Now, null, null)
                                );

                // The second lambda copies the picked date out of the dialog. The cell is written
                // only when the dialog returns true; a null result counts as false.
                if (FormExtensions.ShowDialog<IDataEntryDatePicker>(
                        setContextAction,
                        f => selectedDate = f.SelectedDate).GetValueOrDefault())
                {
                    _cell.Value = selectedDate;
                }
            }
        }

        public DimensionSlicerViewModel DimensionSlicer { get; set; }

        public Color BackColour
        {
            get { return _backColour; }
            set
            {
                if (this.BackColour != value)
                {
                    _backColour = value;
                    OnPropertyChanged(nameof(BackColour));
                }
            }
        }

        public void SlicerSelectionChanged()
        {
            // FirstOrDefault returns null when no member is selected, and that null is passed on
            // to the controller.
            string member = DimensionSlicer.Slicer.MembersSelected.FirstOrDefault();

            Controller.HandleSlicerUpdate(_cell, member);
        }

        public TableDataEntryColumnOptions ColumnSettings { get; private set; }

        /// <summary>
        /// IsDatePicker and IsSlicer compare the same RestrictionType, so at most one of them is
        /// true.
        /// </summary>
        public bool IsDatePicker
        {
            get => ColumnSettings.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Date;
        }

        public bool IsSlicer
        {
            get => ColumnSettings.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer;
        }

        public ICommand Clicked { get; set; }

        internal override void OnEdit()
        {
        }
    }
}
