using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Excel.UserInterface.Wpf.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.Controls
{
    /// <summary>
    /// AutoDual COM visibility lets WebView2 expose this object to page script. Every public member
    /// can be called from JavaScript, which is why the names are in script style.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class VueInterface
    {
        public VueController Controller { get; private set; }
        
        public VueInterface(VueController controller)
        {
            this.Controller = controller;
        }
        
        public string getString(string code) {
            
            return TextResources.GetString(code);
        }
        
        /// <summary>
        /// Blocks until the range picker closes. On OK it returns JSON such as
        /// {"Range":"$A$1:$B$3","Sheet":"Sheet1"}. On cancel it returns an empty string.
        /// </summary>
        public string getRange(bool singleSelect,bool autopickAll) {
            TalmeVio.Model.Range range = null;

            var ok =   FormExtensions.ShowDialog<IRangePicker>(f =>
                    {
                        f.SingleSelect = singleSelect;
                        f.AutoPickAllData = autopickAll;

                    }, f => {
                        range = f.Selection;
                    });

            if(ok == true)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(new { Range = range.GetAddressForFormula(true), Sheet = range.Worksheet.Name });
            }
            else
            {
                return "";
            }
        }

        //Synchronously show a dialog
        public string showDialog(string dialog, string parms, string data)
        {

            // An empty or null parms string reaches the controller as a null dictionary.
            Dictionary<string, string> parameters = string.IsNullOrEmpty(parms) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject< Dictionary<string, string>>(parms);


            var controller = Controller; /// the controller for the vue window
            
            return controller.ShowDialog(dialog, parameters, data);
        }

        /// <summary>
        /// Called from js to update the busy image
        /// </summary>
        internal event EventHandler UpdateBusyImage;
        public void updateBusyImage()
        {
            UpdateBusyImage.Invoke(this, null);
        }

        public bool IsTaskpane { get; set; }

        /// <summary>
        /// This method performs the asynchronous request
        /// </summary>
        public async Task GetDataAsync(string method, string parms, string data, object callback)
        {
            string json = "";

            try
            {

                string action = "/" + method.ToLower();

                var v = string.IsNullOrEmpty(parms) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(parms);
                // The copy makes parameter lookups ignore case. A null parms stays null.
                var vals = v == null ? null : new Dictionary<string, string>(v, StringComparer.OrdinalIgnoreCase);  //Just conver to a new dictionary so we dont have to work out sensitivity every then.

                using (Controller.Context.Logger.WriteThreadInfo("HandleRequest", "GetDataAsync"))
                {
                    try
                    {
                        json = await Controller.HandleRequest(action, vals, data);
                    }
                    catch
                    {
                        Controller.Context.Logger.Error("Error in performing HandleRequest for {action} with parameters {vals}, json {data}.", action, vals, data);

                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Controller.Context.Logger.Error(ex, "Error in {caller} performing HandleRequest.", Controller.Context.Logger.CallerName());

                json = Newtonsoft.Json.JsonConvert.SerializeObject(new { Error = ex.Message });
                MessageBox.Show(ex.Message);
            }

            try
            {
                //Call back to the client.. 
                Helpers.InvokeMemberHelper.InvokeDispMethod(callback, null, new object[] { true, json });

            }
            catch (Exception ex)
            {
                Controller.Context.Logger.Error(ex, "Error in {caller} performing InvokeDispMethod.", Controller.Context.Logger.CallerName());
            }
        }

    }
}
