/*
 * Hosts a Vue-based viewport editor. Init wraps the viewport in a ViewportViewModel and records it
 * as the object being edited. It installs that view model as the data context, then creates a
 * ViewportVueController with the insertion range and sets up the Vue control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Vue.Forms.Viewports
{
    public partial class ViewportEditor : VueWindow, IVueViewportEditor
    {
        #region Public Methods

        private readonly ApplicationContext _ctx;
        public ViewportEditor(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();

            WindowBase.InitialiseWindow(this);
        }

        #endregion

        #region Public Properties

        public TalmeVio.Model.Viewport Viewport
        {
            get { return ViewModel.Viewport; }
            // Setting Viewport runs Init with no insertion range, which replaces the view model
            // and builds a new controller each time.
            set { Init(value, null); }
        }

        public ViewportViewModel ViewModel
        {
            get { return DataContext as ViewportViewModel; }
        }

        public ViewportVueController Controller { get; private set; }
        /// <summary>
        /// Null until Init has created the controller.
        /// </summary>
        public Range InsertAt => Controller?.InsertAt;

        #endregion

        public void Init(TalmeVio.Model.Viewport viewport, Range insertAt)
        {
            var vm = new ViewportViewModel(_ctx, viewport);
            vm.EditingObject = viewport;
            WindowBase.InitialiseViewModel(this, vm);

            Setup(insertAt);
        }

        #region Private Methods

        private async void Setup(Range insertAt)
        {
            Controller = new ViewportVueController(_ctx, this.ViewModel, insertAt);

            await this._vuecontrol.Setup(Controller);
        }

        #endregion
    }
}
