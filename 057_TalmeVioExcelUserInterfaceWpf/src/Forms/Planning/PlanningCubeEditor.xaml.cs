namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Planning
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;

    using TalmeVio.Data;
    using TalmeVio.Data.PivotDefinition;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms.Planning;
    using TalmeVio.Model;
    using TalmeVio.ViewModel.Planning;
    using TalmeVio.ViewModel.ViewModels;

    /// <summary>
    ///     Interaction logic for PlanningCubeEditor.xaml
    /// </summary>
    public partial class PlanningCubeEditor : Window, IPlanningCubeEditor
    {
        private readonly ApplicationContext _ctx;

        /// <summary>
        ///     Constructor
        /// </summary>
        public PlanningCubeEditor(ApplicationContext ctx)
        {
            // Kept because the view model cannot be built until Init supplies the connection.
            _ctx = ctx;
            InitializeComponent();
            // DataContext stays empty, so GetCube and GetCubeJoinProperty throw until Init has
            // been called.
            this.InitialiseWindow(null);
        }

        /// <summary>
        ///     Gets the view model.
        /// </summary>
        /// <value>The view model.</value>
        public PlanningCubeEditorViewModel ViewModel
        {
            get { return this.DataContext as PlanningCubeEditorViewModel; }
        }

        /// <summary>
        ///     Gets the cube.
        /// </summary>
        /// <returns>Cube.</returns>
        public Cube GetCube()
        {
            return this.ViewModel.GetCube();
        }

        /// <summary>
        ///     Gets the cube join property.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetCubeJoinProperty()
        {
            return this.ViewModel.GetCubeJoinProperty();
        }

        /// <summary>
        ///     Initializes the specified conn.
        /// </summary>
        /// <param name="conn">The conn.</param>
        public void Init(Connection conn)
        {
            // Each call replaces the view model, so earlier edits are lost.
            var vm = new PlanningCubeEditorViewModel(_ctx, conn);
            this.InitialiseViewModel(vm);
        }
    }
}
