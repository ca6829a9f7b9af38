/*
 * Hosts a Vue-based editor for a paged viewport and relays controller events into the embedded
 * browser as script calls. The constructor installs a view model around a new empty PagedViewport.
 * Init then builds the controller around that view model, subscribes to its events and sets up the
 * Vue control. Both public setters swap in a fresh view model and point the controller at it. They
 * rely on Init having created the controller first, because before that pvpCtrl is null and a
 * setter throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Vue.Forms.Viewports
{
    public partial class PagedViewportEditor : VueWindow, IVuePagedViewportEditor
    {
        private readonly ApplicationContext _ctx;
        PagedViewportVueController pvpCtrl = null;

        #region Public Methods

        public PagedViewportEditor(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;
            WindowBase.InitialiseWindow(this, new PagedViewportEditorViewModel(ctx, new Excel.Model.PagedViewport()));

            Closed += PagedViewportEditor_Closed;
        }

        private void PagedViewportEditor_Closed(object sender, EventArgs e)
        {
            // Runs on close and dereferences pvpCtrl, so it assumes Init was called. It detaches
            // the search and overlay handlers that Setup attached.
            pvpCtrl.SearchFinished -= Ctrl_SearchFinished;
            pvpCtrl.OverlaySelected -= PvpCtrl_OverlaySelected;
        }

        /// <summary>
        /// This is null whenever the DataContext is not a PagedViewportEditorViewModel, and in that
        /// case both public getters throw.
        /// </summary>
        private PagedViewportEditorViewModel PagedViewportEditorVm
        {
            get { return DataContext as PagedViewportEditorViewModel; }
        }

        public PagedViewport PagedViewport
        {
            get { return PagedViewportEditorVm.PagedViewport.PagedViewport; }
            set
            {
                var vm = new PagedViewportEditorViewModel(_ctx, value);
                WindowBase.InitialiseViewModel(this, vm);
                pvpCtrl.ViewModel = vm;
            }
        }

        public PagedViewportViewModel PagedViewportViewModel
        {
            get { return PagedViewportEditorVm.PagedViewport; }
            set
            {
                var vm = new PagedViewportEditorViewModel(_ctx, value);
                WindowBase.InitialiseViewModel(this, vm);
                pvpCtrl.ViewModel = vm;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Because this is async void, Init returns before the Vue control finishes setting up, and
        /// an exception thrown here does not reach Init's caller.
        /// </summary>
        private async void Setup()
        {
            pvpCtrl = new PagedViewportVueController(_ctx, this.PagedViewportEditorVm);

            pvpCtrl.SearchFinished -= Ctrl_SearchFinished;
            pvpCtrl.SearchFinished += Ctrl_SearchFinished;

            pvpCtrl.OverlaySelected -= PvpCtrl_OverlaySelected;
            pvpCtrl.OverlaySelected += PvpCtrl_OverlaySelected;

            pvpCtrl.UpdateRequested -= PvpCtrl_UpdateRequested;
            pvpCtrl.UpdateRequested += PvpCtrl_UpdateRequested;

            await this._vuecontrol.Setup(pvpCtrl);
        }

        private async void PvpCtrl_UpdateRequested(object sender, EventArgs e)
        {
            // Finishes the Vue control's setup first and only then calls window.getPagedViewport
            // in the page.
            await this._vuecontrol.CompleteSetup();
            await this._vuecontrol.Browser.ExecuteScriptAsync($"window.getPagedViewport();");
        }

        private async void PvpCtrl_OverlaySelected(object sender, EventArgs e)
        {
            // The overlay Guid is written inside single quotes, so the page receives it as a
            // string argument.
            await this._vuecontrol.Browser.ExecuteScriptAsync($"window.selectOverlay('{PagedViewportEditorVm.SelectedOverlay.Overlay.Guid}')");
        }

        private async void Ctrl_SearchFinished(object sender, EventArgs e)
        {
            // The Json.NET output is inlined directly as the script function's argument, so the
            // page receives the search results as a literal.
            var results = JsonConvert.SerializeObject(pvpCtrl.ImagePicker.SearchResults);
            await _vuecontrol.Browser.ExecuteScriptAsync($"window.getImageSearchResults({results});");
        }

        public void Init()
        {
            Setup();
        }

        #endregion
    }
}
