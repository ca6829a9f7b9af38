/*
 * Hosts a Vue-based grid editor. Setting Grid wraps the grid in a GridEditorViewModel installed as
 * the window's data context. The callback assigned to PostLoadAsync hands whatever view model is
 * current when it runs to the Vue control.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Forms;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class VueGridEditor : VueWindow, IVueGridEditor
    {
        private readonly ApplicationContext _ctx;
        public VueGridEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this);
            
            _ctx = ctx;

            // After we load, set up the vue control
            PostLoadAsync = VueGridEditor_Loaded;
        }

        private async Task VueGridEditor_Loaded()
        {
            // Passes null if Grid has not been set, because ViewModel casts the DataContext with
            // as.
            await _vuecontrol.SetGridEditorViewModel(ViewModel);
        }

        private GridEditorViewModel ViewModel
        {
            get { return DataContext as GridEditorViewModel; }
        }

        public Grid Grid {
            get
            {
                // Null when no grid view model has been installed.
                return this.ViewModel?.Grid;
            } 
            set
            {
                GridEditorViewModel grid = new GridEditorViewModel(_ctx, value);
                WindowBase.InitialiseViewModel(this, grid);
            }
        }
    }
}
