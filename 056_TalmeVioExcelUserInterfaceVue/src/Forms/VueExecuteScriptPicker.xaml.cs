/*
 * Lets the user pick a connection and a script to execute. The constructor binds an
 * ExecuteScriptViewModel and registers Setup as the PostLoad hook. The Vue controller is therefore
 * created when the base window runs that hook, not in the constructor. The selection properties
 * read straight from the view model once the user has chosen.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class VueExecuteScriptPicker : VueWindow, IVueExecuteScriptPicker
    {
        private ApplicationContext _ctx;
        public VueExecuteScriptPicker(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            var viewModel = new ExecuteScriptViewModel(_ctx, "pick");
            this.InitialiseWindow(viewModel);

            PostLoad = Setup;
        }

        public ExecuteScriptViewModel ViewModel => this.DataContext as ExecuteScriptViewModel;

        /// <summary>
        /// Null if the view model's connection object is not a Connection.
        /// </summary>
        public Connection SelectedConnection => ViewModel.Connection.Connection as Connection;
        /// <summary>
        /// Throws a NullReferenceException if no script is selected.
        /// </summary>
        public string SelectedScriptName => ViewModel.SelectedScript.Name;

        public bool ShowExecuteButton 
        { 
            get => ViewModel.ShowExecuteButton; 
            set => ViewModel.ShowExecuteButton = value; 
        }

        private async void Setup()
        {
            var vm = new ExecuteScriptVueController(_ctx, ViewModel, null);
            await _vuecontrol.Setup(vm);
        }

        private void Ctrl_CloseForm(object sender, EventArgs e)
        {
            // Treats a close request as a cancel by running the view model's Cancel command.
            ViewModel.Cancel.Execute(null);
        }
    }
}
