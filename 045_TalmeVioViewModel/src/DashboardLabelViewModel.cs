namespace TalmeVio.ViewModel
{
    using System.Linq;
    using TalmeVio.Model;
    using TalmeVio.View;
    using System;
    using System.Drawing;
    using System.Text;
    using System.Windows.Input;
    using Forms;
    using Model;
    using View;

    /// <summary>
    /// View model for a dashboard label.
    /// </summary>
    public class DashboardLabelViewModel : ResizeableControlViewModel
    {
        /// <inheritdoc />
        public override string HelpUrl => "https://help.vendor.example/dashboard-sheets-b51f063a-8d92-4f64-8238-43b7db0f0ecd";

        /// <summary>
        /// Construct a new DashboardLabelViewModel.
        /// </summary>
        /// <param name="ctx">The application context.</param>
        /// <param name="label">The label.</param>
        public DashboardLabelViewModel(ApplicationContext ctx, IWysiwygLabel label)
            : base(ctx)
        {
            // EditingObject and Label refer to the same instance, so the property setters below
            // change the object being edited directly.
            EditingObject = Label = label;

            GetExcelRange = new RelayCommand(
                _ =>
                {
                    OnGetExcelRange();
                });
            // The range view model is created for every label, but it is seeded from the model
            // only when the label is a DashboardLabel; other labels start with an empty range.
            LinkTo = new RangeViewModel(ctx, true);
            if (label is DashboardLabel dashboardLabel)
            {
                LinkTo.SetRange(dashboardLabel.LinkTo);
            }
        }

        /// <summary>
        /// Return whether the object is a dashboard label.
        /// </summary>
        public bool IsDashboardLabel => Label is DashboardLabel;

        /// <summary>
        /// Get or set the caption for this label.
        /// </summary>
        public override string Caption
        {
            get => Label?.Caption;
            set
            {
                // Comparing against the getter keeps repeated assignments of the same text from
                // raising change notifications.
                if (Caption != value)
                {
                    Label.Caption = value;
                    OnPropertyChanged(nameof(Caption));
                }
            }
        }

        /// <inheritdoc />
        public override void AcceptEdit()
        {
            base.AcceptEdit();

            if (Label is DashboardLabel dashboardLabel)
            {
                // When the link is switched off, null is stored rather than the last picked range,
                // so an unticked link is cleared on accept.
                dashboardLabel.LinkTo = LinkTo.UseRange ? LinkTo.Range : null;
            }
        }

        /// <summary>
        /// Gets or sets whether the label uses Autosize Text.
        /// </summary>
        public bool AutoSizeText
        {
            get => Label.AutoSizeText;
            set
            {
                if (AutoSizeText != value)
                {
                    Label.AutoSizeText = value;
                    OnPropertyChanged(nameof(AutoSizeText));
                }
            }
        }

        /// <summary>
        /// Command to show range picker.
        /// </summary>
        public ICommand GetExcelRange { get; private set; }

        /// <summary>
        /// The picker is limited to a single area; the chosen range is passed on only when the
        /// dialog returns true, and a null result counts as cancel.
        /// </summary>
        private void OnGetExcelRange()
        {
            IRangePicker rangePicker = ServiceProvider.Current.GetInstance<IRangePicker>();
            rangePicker.SingleSelect = true;
            if (rangePicker.ShowDialog() ?? false)
            {
                OnRangeSelected(rangePicker.Selection);
            }
        }

        /// <summary>
        /// Event raised when a range has been selected.
        /// </summary>
        public event EventHandler<EventArgs<Range>> RangeSelected;

        /// <summary>
        /// Raise the RangeSelected event.
        /// </summary>
        /// <param name="rng">Range.</param>
        protected void OnRangeSelected(Range rng)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // cannot leave a null delegate between the check and the call.
            EventHandler<EventArgs<Range>> handler = RangeSelected;

            if (handler != null)
            {
                EventArgs<Range> args = new EventArgs<Range>(rng);
                handler(this, args);
            }
        }

        /// <summary>
        /// Gets or sets a pointer to another range.
        /// </summary>
        public RangeViewModel LinkTo { get; set; }

        public IWysiwygLabel Label { get; private set; }

        public string Html
        {
            get => Label.Html;
            set
            {
                if (Label.Html != value)
                {
                    Label.Html = value;
                    OnPropertyChanged(nameof(Html));
                }
            }
        }

        /// <summary>
        /// Rich text formatted text.
        /// </summary>
        public string RichText
        {
            get => Label.RichText;
            set
            {
                if (Label.RichText != value)
                {
                    Label.RichText = value;
                    // The driving cells and the refresh formula must be rebuilt before the
                    // notifications, so that a binding rereading ResolvedRichText sees the new
                    // references.
                    SetRefreshFormula();
                    OnPropertyChanged(nameof(RichText));
                    // ResolvedRichText is derived from RichText and has no backing field of its
                    // own, so it has to be notified here as well.
                    OnPropertyChanged(nameof(ResolvedRichText));
                }
            }
        }

        /// <summary>
        /// Set the formula to refresh this text cell.
        /// </summary>
        private void SetRefreshFormula()
        {
            // "RTF" is the data source type used when cell references in the text are resolved; it
            // matches the value passed to ResolveExcelPlaceholders below.
            Label.UpdateDrivingCells(_ctx.Workbook, "RTF");

            _ctx.Workbook.SetRefreshFormula("label", (IRangeDrivenObject)Label);
        }

        /// <summary>
        /// Changing a referenced Excel value or data item will update the RichText of this label, so need to notify the RTF argument
        /// that the value of ResolvedRichText has changed.
        /// </summary>
        public void ExcelReferenceChanged()
        {
            this.OnPropertyChanged("ResolvedRichText");
        }

        /// <summary>
        /// For dashboard sheets, read-only property displaying the RichText after references to Excel cells and data items have been resolved.
        ///
        /// This uses the sentinel value used by the desktop label rendering - "RTF" for the data source type
        /// </summary>
        public string ResolvedRichText
        {
            get
            {
                // The placeholders are resolved with the workbook's current culture, and only then
                // are the non-ASCII characters escaped, so resolved cell values get escaped too.
                return GetRtfUnicodeEscapedString(new TextResolver(_ctx.Workbook.CurrentCulture, DataSourceTypes.Range).ResolveExcelPlaceholders(_ctx.Workbook, RichText, "RTF"));
            }

            // The setter is empty so two-way bindings can write back without error; the value is
            // always recomputed from RichText.
            set { }
        }

        /// <summary>
        /// Escapes any non-ascii characters as \unnnn sequences required by RTF control codes.
        /// </summary>
        /// <param name="s">String containing unicode.</param>
        /// <returns>String where non-ascii unicode chars have been escaped as \unnnn.</returns>
        private static string GetRtfUnicodeEscapedString(string s)
        {
            // A null or empty input is returned as it is, so null is never turned into an empty
            // string.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            var sb = new StringBuilder(s.Length);

            foreach (var c in s.ToCharArray())
            {
                if (c <= 127)
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append("\\u" + Convert.ToUInt32(c) + "?");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// To open the dashboard label editor instead of Edit Dialog
        /// </summary>
        internal override void OnEdit()
        {
            // Show the label editing dialog, and if OK is clicked, fire EDITED event.
            if (FormExtensions.ShowDialog<IDashboardLabelEditor>(
                f =>
                {
                    f.DashboardLabelViewModel = this;
                }) ?? false)
            {
                // A null property name tells bindings that every property may have changed,
                // because the dialog could have edited any of them.
                OnPropertyChanged(null);
                OnEdited();
            }
        }

        /// <summary>
        /// Gets or sets the label's background colour.
        /// </summary>
        public Color? Backcolour
        {
            get => Label.Backcolour;
            set
            {
                if (Label.Backcolour != value)
                {
                    // A null colour is stored as Color.Empty, since the label keeps a non-nullable
                    // colour here.
                    Label.Backcolour = value ?? Color.Empty;
                    OnPropertyChanged(nameof(Backcolour));
                }
            }
        }

        /// <summary>
        /// Gets or sets the label vertical alignment.
        /// </summary>
        public CellFormat.VerticalAlignments VerticalAlignment
        {
            get => Label.VerticalAlignment;
            set
            {
                if (Label.VerticalAlignment != value)
                {
                    Label.VerticalAlignment = value;
                    OnPropertyChanged(nameof(VerticalAlignment));
                }
            }
        }

        /// <summary>
        /// Gets or sets the rotation of the label.
        /// </summary>
        public int Orientation
        {
            get => Label.Orientation;
            set
            {
                if (Orientation != value)
                {
                    // Any value other than 0, -90 or 90 leaves all three radio-button properties
                    // false.
                    Label.Orientation = value;

                    OnPropertyChanged(nameof(Orientation));
                    OnPropertyChanged(nameof(IsOrientationHorizontal));
                    OnPropertyChanged(nameof(IsOrientationUpwards));
                    OnPropertyChanged(nameof(IsOrientationDownwards));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the label is rotated horizontal.
        /// </summary>
        public bool IsOrientationHorizontal
        {
            get => Orientation == 0;
            // The value passed in is ignored: any write, even false, sets the rotation, so this is
            // meant only for radio buttons that write true when checked.
            set => Orientation = 0;
        }

        /// <summary>
        /// Gets or sets whether the label is rotated upwards.
        /// </summary>
        public bool IsOrientationUpwards
        {
            get => Orientation == -90;
            set => Orientation = -90;
        }

        /// <summary>
        /// Gets or sets whether the label is rotated downwards.
        /// </summary>
        public bool IsOrientationDownwards
        {
            get => Orientation == 90;
            set => Orientation = 90;
        }

        /// <summary>
        /// Gets or sets the label's top vertical alignment.
        /// For the task pane, vertical alignment radio buttons will be used to set <see cref="VerticalAlignment" />.
        /// These are the wrappers that will set the appropriate VerticalAlignment value.
        /// </summary>
        public bool IsTopAligned
        {
            // VerticalAlignments.None is shown as top-aligned, so exactly one of the three radio
            // buttons is always checked.
            get => VerticalAlignment == CellFormat.VerticalAlignments.Top || VerticalAlignment == CellFormat.VerticalAlignments.Automatic;
            set
            {
                if (value != IsTopAligned)
                {
                    // Writing false also sets the alignment, because this block runs whenever
                    // value differs from the current state.
                    VerticalAlignment = CellFormat.VerticalAlignments.Top;
                    OnPropertyChanged(nameof(IsTopAligned));
                    OnPropertyChanged(nameof(IsMiddleAligned));
                    OnPropertyChanged(nameof(IsBottomAligned));
                    OnPropertyChanged(nameof(VerticalAlignment));
                }
            }
        }

        /// <summary>
        /// Gets or sets the label's middle vertical alignment.
        /// </summary>
        public bool IsMiddleAligned
        {
            get => VerticalAlignment == CellFormat.VerticalAlignments.Center;
            set
            {
                if (value != IsMiddleAligned)
                {
                    VerticalAlignment = CellFormat.VerticalAlignments.Center;
                    OnPropertyChanged(nameof(IsMiddleAligned));
                    OnPropertyChanged(nameof(IsTopAligned));
                    OnPropertyChanged(nameof(IsBottomAligned));
                    OnPropertyChanged(nameof(VerticalAlignment));
                }
            }
        }

        /// <summary>
        /// Gets or sets the label's bottom vertical alignment.
        /// </summary>
        public bool IsBottomAligned
        {
            get => VerticalAlignment == CellFormat.VerticalAlignments.Bottom;
            set
            {
                if (value != IsBottomAligned)
                {
                    VerticalAlignment = CellFormat.VerticalAlignments.Bottom;
                    OnPropertyChanged(nameof(IsBottomAligned));
                    OnPropertyChanged(nameof(IsMiddleAligned));
                    OnPropertyChanged(nameof(IsTopAligned));
                    OnPropertyChanged(nameof(VerticalAlignment));
                }
            }
        }
    }
}
