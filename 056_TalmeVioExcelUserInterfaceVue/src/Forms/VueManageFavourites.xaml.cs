namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    using TalmeVio.Excel.UserInterface.Vue.Controls;
    using TalmeVio.Excel.UserInterface.Vue.VueControllers;
    using TalmeVio.Excel.UserInterface.Wpf;
    using TalmeVio.Data;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms;
    using TalmeVio.ViewModel.ViewModels;

    /// <summary>
    /// Interaction logic for VueManageFavourites.xaml
    /// </summary>
    public partial class VueManageFavourites : VueWindow, IManageFavourites
    {
        private readonly ApplicationContext _ctx;

        /// <summary>
        /// Initializes a new instance of the <see cref="VueManageFavourites" /> class.
        /// </summary>
        /// <param name="ctx">The context.</param>
        public VueManageFavourites(ApplicationContext ctx)
        {
            // Assigned before InitialiseWindow because the view model constructor receives it.
            this._ctx = ctx;
            this.InitializeComponent();
            WindowBase.InitialiseWindow(this, new ManageFavouritesViewModel(this._ctx));
            // Browser setup is deferred until after load, and the view model exists by then
            // because InitialiseWindow runs first.
            this.PostLoadAsync = this.Setup;
        }

        /// <summary>
        /// Gets the view model.
        /// </summary>
        public ManageFavouritesViewModel? ViewModel => this.DataContext as ManageFavouritesViewModel;

        private async System.Threading.Tasks.Task Setup()
        {
            // The controller shares the window's view model, so page edits and the bound data stay
            // in step.
            var ctrl = new ManageFavouritesController(this._ctx, this.ViewModel);

            // Set up and navigate
            await this._vuecontrol.Setup(ctrl);
        }
    }
}
