/*
 * Adds a template picker dialog to the base business table template controller, and gives the base
 * a new VueController and ConnectionVueController for the context. The picker's choice is stored
 * on the view model and sent back as JSON.
 */
using TalmeVio.ViewModel.Forms;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class BusinessTableTemplateVueController : TalmeVio.ViewModel.VueControllers.BusinessTableTemplateVueController
    {
        public BusinessTableTemplateVueController(ApplicationContext ctx, BusinessTableTemplateViewModel vm, bool isTaskpane = true) 
            : base(ctx, new VueController(ctx), vm, new ConnectionVueController(ctx))
        {
            // Add Dialog
            Dialogs.Add(
                "templatepicker", 
                args => ShowTemplatePicker());

            _isTaskpane = isTaskpane;
        }

        /// <summary>
        /// Serializes ViewModel.SelectedTemplate after the dialog call, and the dialog's result
        /// callback writes the picker's choice into it.
        /// </summary>
        string ShowTemplatePicker()
        {
            FormExtensions.ShowDialog<IBusinessTableTemplatePicker>(
                f => f.SetContext(),
                r => ViewModel.SelectedTemplate = r.SelectedTemplate);

            return Newtonsoft.Json.JsonConvert.SerializeObject(GetTemplateJson(ViewModel.SelectedTemplate)); 
        }
    }
}
