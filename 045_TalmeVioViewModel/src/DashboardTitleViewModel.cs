/*
 * Wraps a dashboard title and its row of title buttons so a WPF editor can bind to them.
 * DashboardTitleButtonViewModel reads and writes each value straight on its DashboardTitleButton
 * and raises change notifications for that property and for any property derived from the same
 * field, such as Action with IsClickLinkto and IsClickDashAction, or Width with Height while an
 * image keeps its ratio. DashboardTitleViewModel keeps Buttons in step with title.Buttons and
 * hooks each new button view model's ApplyToAllTriggered, so one button's size and margins can be
 * copied to every button. It also exposes add, delete and edit commands and works out a border
 * that sits on the top edge for a footer and on the bottom edge otherwise.
 */
namespace TalmeVio.ViewModel
{
    #region Using Directives

    using TalmeVio.Data;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    using TalmeVio.Core;
    using TalmeVio.Extensions;
    using TalmeVio.Model;
    using TalmeVio.ViewModel.BaseClasses;
    using TalmeVio.ViewModel.Forms;

    #endregion // Using Directives

    #region DashboardTitle Button Model...

    /// <summary>
    /// Holds no copy of the button's values: each setter writes through to Button at once, so the
    /// model always reflects the latest edit.
    /// </summary>
    public class DashboardTitleButtonViewModel : SerialisableObjectViewModelBase
    {
        #region Constructors...

        public DashboardTitleButtonViewModel(ApplicationContext ctx, DashboardTitleButton button) : base(ctx)
        {
            Button = button;

            Label = new DashboardLabelViewModel(_ctx, button.Label);
            // The callback stores the range picked in the nested editor back on the model, keeping
            // button.LinkToRange in step with this LinkToRange.
            LinkToRange = new RangeViewModel(_ctx, button.LinkToRange, true, r =>
            {
                button.LinkToRange = r; 
            });
            // The new value is stored only if it is an IVariable<string>; otherwise the cast
            // yields null and the model's tooltip is cleared. HasTooltip and TooltipValue have no
            // setters and read Button.Tooltip, so they are raised here by hand.
            Tooltip = new StringRangeViewModel(_ctx, button.Tooltip, canFreezeRows: true, valueChanged: v =>
            {
                button.Tooltip = v as IVariable<string>;
                OnPropertyChanged(nameof(HasTooltip));
                OnPropertyChanged(nameof(TooltipValue));
            }, isTextLabel: false);
            // Each OutputParameter in button.Outputs gets a ViewportOutputViewModel; the last
            // lambda maps a view model back to its model through vm.Output.
            Outputs = new SyncedSerialisableObservableCollection<OutputParameter, ViewportOutputViewModel>(button.Outputs, m => new ViewportOutputViewModel(_ctx, m), vm => vm.Output);

            // This command only raises ApplyToAllTriggered; the owning title view model copies the
            // sizes.
            ApplyToAll = new RelayCommand((_) => OnApplyToAll());

            Dragging = new RelayCommand((_) => OnDragging());
            DroppedOn = new RelayCommand((_) => OnDroppedOn());
        }

        #endregion

        #region Events/Commands.. 

        void OnDragging()
        {

        }
        void OnDroppedOn()
        {

        }

        public ICommand Dragging { get; set; }
        public ICommand DroppedOn { get; set; }

        /// <summary>
        /// Raised with this button as sender, so handlers can read its size and margins from it.
        /// </summary>
        public event EventHandler ApplyToAllTriggered;
        void OnApplyToAll()
        {
            ApplyToAllTriggered?.Invoke(this, EventArgs.Empty);
        }
        public DashboardTitleButton Button { get; private set; }

        public Color BackColour
        {
            get
            {
                return Button.BackColour;
            }
            set
            {
                if (this.BackColour != value)
                {
                    Button.BackColour = value;
                    OnPropertyChanged(nameof(BackColour));
                }
            }
        }

        public Color BorderColour
        {
            get
            {
                return Button.BorderColour;
            }
            set
            {
                if (BorderColour != value)
                {
                    Button.BorderColour = value;
                    OnPropertyChanged(nameof(BorderColour));
                }
            }
        }

        public ICommand ApplyToAll {get;set;}

        public DashboardLabelViewModel Label { get; private set; }
        /// <summary>
        /// No state of its own: it is the inverse of IsImage, and the IsImage setter raises both
        /// notifications, so setting IsLabel to true sets IsImage to false.
        /// </summary>
        public bool IsLabel { get { return !IsImage; } set { IsImage = !value; } }
        public SyncedSerialisableObservableCollection<OutputParameter, ViewportOutputViewModel> Outputs { get; private set; }

        /// <summary>
        /// IsClickLinkto, IsClickDashAction and Action all read Button.Action. When the flag
        /// differs from the new value, the setter stores LinkTo and raises all three names so every
        /// bound control refreshes.
        /// </summary>
        public bool IsClickLinkto
        {
            get { return Button.Action == DashboardTitleButtonAction.LinkTo; }
            set
            {
                if (IsClickLinkto != value)
                {
                    Button.Action = DashboardTitleButtonAction.LinkTo;
                    OnPropertyChanged(nameof(IsClickLinkto));
                    OnPropertyChanged(nameof(Action));
                    OnPropertyChanged(nameof(IsClickDashAction));
                }
            }
        }
        /// <summary>
        /// Mirrors IsClickLinkto: when the flag differs from the new value, the action becomes
        /// DashboardAction and all three related names are raised.
        /// </summary>
        public bool IsClickDashAction
        {
            get { return Button.Action == DashboardTitleButtonAction.DashboardAction; }
            set
            {
                if (IsClickDashAction != value)
                {
                    Button.Action = DashboardTitleButtonAction.DashboardAction;
                    OnPropertyChanged(nameof(IsClickDashAction));
                    OnPropertyChanged(nameof(Action));
                    OnPropertyChanged(nameof(IsClickLinkto));
                }
            }
        }
        public DashboardTitleButtonDashboardAction DashboardAction
        {
            get
            {
                return Button.DashboardAction;
            }
            set
            {
                if (this.Button.DashboardAction != value)
                {
                    Button.DashboardAction = value;
                    OnPropertyChanged(nameof(DashboardAction));
                }
            }
        }
        /// <summary>
        /// Announces both click flags as well, since each is derived from this same field.
        /// </summary>
        public DashboardTitleButtonAction Action
        {
            get
            {
                return Button.Action;
            }
            set
            {
                if (this.Button.Action != value)
                {
                    Button.Action = value;
                    OnPropertyChanged(nameof(Action));
                    OnPropertyChanged(nameof(IsClickLinkto));
                    OnPropertyChanged(nameof(IsClickDashAction));
                }
            }
        }
        public bool IsImage
        {
            get
            {
                return Button.IsImage;
            }
            set
            {
                if(this.Button.IsImage != value)
                {
                    Button.IsImage = value;
                    OnPropertyChanged(nameof(IsImage));
                    OnPropertyChanged(nameof(IsLabel));
                }
            }
        }

        /// <summary>
        /// Read-only alias of Image; RefreshImage raises it so the view redraws without a new Image
        /// being assigned.
        /// </summary>
        public Image RenderImage { get { return this.Image; } }
        public Image Image
        {
            get
            {
                return Button.Image;
            }
            set
            {
                if (this.Button.Image != value)
                {
                    this.Button.Image = value;
                    OnPropertyChanged(nameof(Image));
                    OnPropertyChanged(nameof(RenderImage));
                }
            }
        }

        public bool KeepRatio
        {
            get
            {
                return this.Button.KeepRatio;
            }
            set
            {
                if (this.Button.KeepRatio != value)
                {
                    Button.KeepRatio = value;
                    OnPropertyChanged(nameof(KeepRatio));
                }
            }
        }


        RangeViewModel _tooltip;
        /// <summary>
        /// Kept on the view model, not the model; the constructor fills it with a
        /// StringRangeViewModel whose callback updates Button.Tooltip.
        /// </summary>
        public RangeViewModel Tooltip
        {
            get => _tooltip;
            set
            {
                if (_tooltip != value)
                {
                    _tooltip = value;
                    OnPropertyChanged(nameof(Tooltip));
                }
            }
        }

        /// <summary>
        /// Null when the model has no tooltip.
        /// </summary>
        public string TooltipValue
        {
            get
            {
                return this.Button.Tooltip?.Value;
            }
        }

        public bool HasTooltip
        {
            get
            {
                // False for both null and empty values, so an empty tooltip counts as none.
                return !StringExtensions.IsNullOrEmpty(TooltipValue);
            }
        }

        public void RefreshImage()
        {
            OnPropertyChanged(nameof(RenderImage));
        }

        /// <summary>
        /// With KeepRatio set and an image present, changing Width also sets Height from the
        /// image's aspect ratio.
        /// </summary>
        public double Width
        {
            get
            {
                return Button.Width;
            }
            set
            {
                if (Button.Width != value)
                {
                    Button.Width = value;
                    OnPropertyChanged(nameof(Width));

                    // Height is written on Button directly rather than through the Height
                    // property, so its setter does not recalculate Width in turn.
                    if(KeepRatio && Image != null)
                    {
                        // For a 200 x 100 image and Width 40: (100.0 / 200) * 40 = 20. The double
                        // cast avoids integer division, which would give 100 / 200 = 0 and a zero
                        // height.
                        Button.Height = ((double)Image.Height / Image.Width) * Button.Width;
                        OnPropertyChanged(nameof(Height));
                    }
                }
            }
        }

        public double BorderThickness
        {
            get
            {
                return Button.BorderThickness;
            }
            set
            {
                if (Button.BorderThickness != value)
                {
                    Button.BorderThickness = value;
                    OnPropertyChanged(nameof(BorderThickness));
                }
            }
        }

        public double BottomMargin
        {
            get
            {
                return Button.BottomMargin;
            }
            set
            {
                if (Button.BottomMargin != value)
                {
                    Button.BottomMargin = value;
                    OnPropertyChanged(nameof(BottomMargin));
                }
            }
        }

        public double TopMargin
        {
            get
            {
                return Button.TopMargin;
            }
            set
            {
                if (Button.TopMargin != value)
                {
                    Button.TopMargin = value;
                    OnPropertyChanged(nameof(TopMargin));
                }
            }
        }

        public double LeftMargin
        {
            get
            {
                return Button.LeftMargin;
            }
            set
            {
                if (Button.LeftMargin != value)
                {
                    Button.LeftMargin = value;
                    OnPropertyChanged(nameof(LeftMargin));
                }
            }
        }

        public double RightMargin
        {
            get
            {
                return Button.RightMargin;
            }
            set
            {
                if (Button.RightMargin != value)
                {
                    Button.RightMargin = value;
                    OnPropertyChanged(nameof(RightMargin));
                }
            }
        }

        /// <summary>
        /// Stays null until assigned, because the constructor does not set it.
        /// </summary>
        private RangeViewModel _imageRange;
        public RangeViewModel ImageRange
        {
            get => _imageRange;
            set
            {
                if (_imageRange != value)
                {
                    _imageRange = value;
                    OnPropertyChanged(nameof(ImageRange));
                }
            }
        }

        /// <summary>
        /// The constructor sets it to a RangeViewModel whose callback writes the chosen range to
        /// Button.LinkToRange.
        /// </summary>
        private RangeViewModel _linkToRange;
        public RangeViewModel LinkToRange
        {
            get => _linkToRange;
            set
            {
                if (_linkToRange != value)
                {
                    _linkToRange = value;
                    OnPropertyChanged(nameof(LinkToRange));
                }
            }
        }

        /// <summary>
        /// The reverse of Width: for a 200 x 100 image and Height 20, Width becomes (200.0 / 100) *
        /// 20 = 40, written on Button directly so neither setter calls the other back.
        /// </summary>
        public double Height
        {
            get
            {
                return Button.Height;
            }
            set
            {
                if (Button.Height != value)
                {
                    Button.Height = value;
                    OnPropertyChanged(nameof(Height));

                    if (KeepRatio && Image != null)
                    {
                        Button.Width = ((double)this.Image.Width / this.Image.Height) * Button.Height;
                        OnPropertyChanged(nameof(Width));
                    }
                }
            }
        }

        /// <summary>
        /// Set by DashboardTitleViewModel from its own IsEditing when this view model is created.
        /// </summary>
        public bool IsEditing { get; internal set; }

        public string Name
        {
            get
            {
                return this.Button.Name;
            }
            set
            {
                if (this.Name != value)
                {
                    this.Button.Name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        #endregion
    }

    #endregion

    /// <summary>
    /// Edits a DashboardTitle and keeps one DashboardTitleButtonViewModel for each of its buttons.
    /// </summary>
    public class DashboardTitleViewModel : ObjectPropertiesBaseViewModel
    {
        #region Constructors

        public DashboardTitleViewModel(ApplicationContext ctx, DashboardTitle title,DashboardItemViewModel dashItem) : base(ctx, title)
        {
            this.Title = title;
            this.DashboardItem = dashItem;
            this.Label = new DashboardLabelViewModel(ctx, title.Label);
            Label.HideDesignItems = true;
            Edit = new RelayCommand((_) => OnEditTitle());

            // Each button view model takes IsEditing as it is when the view model is created and
            // has its ApplyToAllTriggered hooked here; the last lambda maps a view model back to
            // its DashboardTitleButton. Changing IsEditing later does not update button view
            // models that already exist.
            Buttons = new SyncedSerialisableObservableCollection<DashboardTitleButton, DashboardTitleButtonViewModel>(title.Buttons,
                v =>
                {
                    var vm = new DashboardTitleButtonViewModel(_ctx, v)
                    {
                        IsEditing = this.IsEditing
                    };
                    vm.ApplyToAllTriggered += Vm_ApplyToAllTriggered;
                    return vm;
                }, vm => vm.Button);

            AddButton = new RelayCommand((_) => OnAddButton());
            // Can run only while a button is selected.
            DeleteButton = new RelayCommand((_) => OnDeleteButton(), (_) => SelectedButton != null);
        }

        #endregion Constructors

        #region ICommand Members

        public ICommand Edit { get; set; }

        #endregion ICommand Members

        #region Public Properties

        /// <summary>
        /// Read from the owning dashboard item; nothing here raises a change for it.
        /// </summary>
        public Color BorderColour
        {
            get => this.DashboardItem.BorderColour;
        }

        public bool IsFooter { get; set; }

        /// <summary>
        /// For DashboardItem.BorderThickness 2 with ShowBorder true, a header gets
        /// Thickness(0,0,0,2), a line under the title, and a footer gets Thickness(0,2,0,0), a line
        /// above it; with ShowBorder false both are 0. Only the ShowBorder setter raises a change
        /// for this property.
        /// </summary>
        public Thickness BorderThickness
        {
            get
            {
                return (IsFooter) ? new Thickness(0, ((ShowBorder) ? this.DashboardItem.BorderThickness : 0), 0, 0) : new Thickness(0, 0, 0, ((ShowBorder) ? this.DashboardItem.BorderThickness : 0));
            }
        }


        #endregion Public Properties

        /// <summary>
        /// Copies the sender's width, height and margins to every button, the sender included,
        /// where the values already match and the setters raise nothing. For a target that keeps
        /// its image ratio, Width first resets its Height, then the Height assignment recomputes
        /// its Width from that target's own image.
        /// </summary>
        private void Vm_ApplyToAllTriggered(object sender, EventArgs e)
        {
            var mainButton = sender as DashboardTitleButtonViewModel;
            if(mainButton != null)
            {
                foreach (var button in this.Buttons)
                {
                    button.Width = mainButton.Width;
                    button.Height = mainButton.Height;
                    button.LeftMargin = mainButton.LeftMargin;
                    button.RightMargin = mainButton.RightMargin;
                    button.TopMargin = mainButton.TopMargin;
                    button.BottomMargin = mainButton.BottomMargin;
                }
            }
        }

        /// <summary>
        /// The new button gets the next ordinal name based on "Button" that no current button uses,
        /// a 16 x 16 size and margins of 1 on the left and right.
        /// </summary>
        private void OnAddButton()
        {
            Buttons.Add(new DashboardTitleButton()
            {
                Name = "Button".GetNextUniqueOrdinal(null, false, v => !Buttons.Any(but => but.Name == v)),
                Width = 16,
                Height = 16,
                LeftMargin = 1,
                RightMargin = 1
            });
        }

        /// <summary>
        /// Clearing the selection afterwards also raises HasSelectedButton, which turns the delete
        /// command off again.
        /// </summary>
        private void OnDeleteButton()
        {
            Buttons.Remove(this.SelectedButton);
            SelectedButton = null;
        }

        public bool IsEditing { get; set; }

        public SyncedSerialisableObservableCollection<DashboardTitleButton, DashboardTitleButtonViewModel> Buttons { get; private set; }

        DashboardTitleButtonViewModel _selectedButton;
        /// <summary>
        /// HasSelectedButton is derived from this field, so it is raised together with it.
        /// </summary>
        public DashboardTitleButtonViewModel SelectedButton
        {
            get => _selectedButton;
            set
            {
                if (this.SelectedButton != value)
                {
                    _selectedButton = value;
                    OnPropertyChanged(nameof(SelectedButton));
                    OnPropertyChanged(nameof(HasSelectedButton));
                }
            }
        }
        public bool HasSelectedButton
        {
            get => SelectedButton != null;
        }
        public ICommand AddButton { get; set; }
        public ICommand DeleteButton { get; set; }

        /// <summary>
        /// Opens the title editor dialog with this view model as its data. GetValueOrDefault turns
        /// a null result into false, so only a true result raises the change notification.
        /// </summary>
        private void OnEditTitle()
        {
            if (FormExtensions.ShowDialog<IDashboardTitleEditor>(f => f.DashboardTitleViewModel = this).GetValueOrDefault())
            {
                OnPropertyChanged(nameof(OnEditTitle));
            }
        }

        /// <summary>
        /// Stored through the base class's GetValue and SetValue rather than in a field.
        /// </summary>
        public double TitleHeight
        {
            get { return GetValue<double>(); }
            set { SetValue(value); }
        }

        public bool ShowBorder
        {
            get { return GetValue<bool>(); }
            set
            {
                // BorderThickness depends on ShowBorder, so it is raised only when SetValue
                // reports that the value changed.
                if (SetValue(value))
                {
                    OnPropertyChanged(nameof(BorderThickness));
                }
            }
        }

        public DashboardLabelViewModel Label { get; set; }

        public DashboardItemViewModel DashboardItem { get; private set; }

        public DashboardTitle Title { get; private set; }

        public override string HelpUrl => "https://help.example/dashboard-sheets-b51f063a-8d92-4f64-8238-43b7db0f0ecd";
    }
}
