using System;
using System.Collections.Generic;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;

using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class VueController : IVueController
    {
        private ApplicationContext _ctx;


        public VueController(ApplicationContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// The id is the workbook's hash code as text, so it is only as stable and distinct as that
        /// object's GetHashCode.
        /// </summary>
        public string GetBookGuid(TalmeVio.Model.Workbook book)
        {
            return book.GetHashCode().ToString();
        }

        /// <summary>
        /// The query is not consulted; the context's current workbook is always returned.
        /// </summary>
        public TalmeVio.Model.Workbook GetWorkbook(Dictionary<string, string> query)
        {
            return _ctx.Workbook;
        }

        public void ShowExceptionMessage(Exception ex, string caller)
        {
            _ctx.Logger.Error(ex, "Error in " + caller);
            FormExtensions.MessageBox(ex, null);
        }

        public string ShowNumberFormat(WorkbookSet wbs, string format)
        {
            string new_format;
            bool re = FormatNumberForm.ShowFormatForm(wbs, (Workbook)_ctx.Workbook, format, out new_format);

            // The caller gets the chosen format as a JSON string, or null when the form is not
            // confirmed.
            if (re) return Newtonsoft.Json.JsonConvert.SerializeObject(new_format);

            return null;
        }

        /// <summary>
        /// Only the cancel path closes the view here, with a false result; either way the reply is
        /// the JSON string "ok".
        /// </summary>
        public string CloseForm(bool result, ViewModelBase vm)
        {
            if (result)
            {
                vm.OK.Execute(null);
            }
            else
            {
                vm.Cancel.Execute(null);
                vm.CloseView(false);
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject("ok");
        }
    }
}
