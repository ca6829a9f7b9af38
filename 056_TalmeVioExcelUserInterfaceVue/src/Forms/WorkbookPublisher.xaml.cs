/*
 * Hosts a Vue-based publishing form around the ReportPublisher control. The constructor has that
 * control create its view model and uses the same view model for the window. As a result, the
 * controller built in the load callback and the control work on one shared state. Configure passes
 * in the extensions and sets which repository item types apply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Forms;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    public partial class WorkbookPublisher : VueWindow, IVueReportPublisher
    {
        private readonly ApplicationContext _ctx;

        public WorkbookPublisher(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            
            ReportPublisher.SetupVM(ctx);
            WindowBase.InitialiseWindow(this, ReportPublisher.ViewModel);

            // After we load, set up the vue control
            PostLoadAsync = WorkbookPublisher_Loaded;
        }

        private async Task WorkbookPublisher_Loaded()
        {
            PublisherVueController ctrl = new PublisherVueController(_ctx, ReportPublisher.ViewModel);

            await this._vuecontrol.Setup(ctrl);
        }

        public void Configure(Dictionary<Guid, XmlDocument> extensions, bool publishTemplate)
        {
            ReportPublisher.Extensions = extensions;
            // True combines the TableQueries and Template flags into one value; false sets None.
            ReportPublisher.ViewModel.Repository.ItemTypes = publishTemplate
                ? TalmeVio.Model.RepositoryItemTypes.TableQueries | TalmeVio.Model.RepositoryItemTypes.Template
                : TalmeVio.Model.RepositoryItemTypes.None;
        }
    }
}
