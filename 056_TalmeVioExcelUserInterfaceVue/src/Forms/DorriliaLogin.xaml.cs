/*
 * Login dialog whose credential properties read straight through to a Vue login controller, which
 * is created only after the window loads. Setup passes Connection to that controller, so the
 * caller sets Connection before showing the window. Password, UseSSO, SsoEndpoint and Token
 * dereference ctrl, so they are only usable once PostLoadAsync has run. A log-in request from the
 * page sets DialogResult true and closes the window.
 */
using System.Windows;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Data.UserAuthenticationConfiguration;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class DorriliaLogin : IDorriliaLogin
    {
        private ApplicationContext _ctx;
        DorriliaLoginVueController ctrl;

        public DorriliaLogin(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;
            Wpf.WindowBase.InitialiseWindow(this);

            // Setup is deferred to after load because Connection can only be assigned after the
            // constructor returns.
            PostLoadAsync = this.Setup;
        }

        public TalmeVio.Data.Connection Connection { get; set; }
        public string Email { get; set; }
        public string Password => ctrl.Password;
        public bool UseSSO => ctrl.UseSSO;
        /// <summary>
        /// SSO maps to OAuth, and everything else maps to username and password.
        /// </summary>
        public AuthenticationTypes AuthenticationType => UseSSO ? AuthenticationTypes.OAuth : AuthenticationTypes.UsernamePassword;
        public SsoEndpoint SsoEndpoint => ctrl.SsoEndpoint;
        public string Token => ctrl.Token;

        private async System.Threading.Tasks.Task Setup()
        {
            ctrl = new DorriliaLoginVueController(_ctx, Connection);

            ctrl.LogInRequested += Ctrl_LogInRequested;
            await _vuecontrol.Setup(ctrl);
        }

        private void Ctrl_LogInRequested(object sender, System.EventArgs e)
        {
            DialogResult = true;
            Close();
        }

    }
}
