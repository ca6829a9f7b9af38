/*
 * Connects a Vue front end to a dashboard view model through named routes. The constructor
 * registers each route in the inherited Handlers table. Each handler reads query parameters or an
 * incoming JSON body, then changes the view model or runs one of its commands, and returns a JSON
 * string. GetDashboard sends targets, presets, the background colour and the items in one object,
 * and the other handlers change parts of that state. Items are matched by the Guid of their inner
 * DashboardItem, and several handlers set Dashboard.ActiveItem before acting on it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using Newtonsoft.Json;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class DashboardVueController : TalmeVio.ViewModel.VueControllers.VueController
    {
        /// <summary>
        /// The view model is stored and subscribed to before any route is registered. Each lambda
        /// passes on only what its handler needs: the query dictionary (parms), the request body
        /// (incomingJson) or nothing.
        /// </summary>
        public DashboardVueController(ApplicationContext ctx, DashboardViewModel vm) : base(ctx, new VueController(ctx))
        {
            Dashboard = vm;
            // The view model's event keeps a reference to this controller, so the controller stays
            // reachable while the view model does.
            Dashboard.PropertyChanged += Dashboard_PropertyChanged;


            Handlers.Add("/getdashboard", args => GetDashboard());
            Handlers.Add("/setdashboard", args => SetDashboard(args.parms));
            Handlers.Add("/setactivetarget", args => SetActiveTarget(args.parms));
            Handlers.Add("/addtarget", args => AddTarget(args.incomingJson));
            Handlers.Add("/deletetarget", args => DeleteTarget(args.parms));
            Handlers.Add("/settarget", args => SetTarget(args.parms, args.incomingJson));
            Handlers.Add("/setitemvisibility", args => SetItemVisibility(args.parms));
            Handlers.Add("/executeitemcommand", args => ExecuteItemCommand(args.parms));
            Handlers.Add("/toggleitemhighlight", args => ToggleItemHighlight(args.parms));
            Handlers.Add("/setdashboarditem", args => SetItem(args.incomingJson));
        }

        public event EventHandler ItemsChanged;

        /// <summary>
        /// Changes to any property other than HiddenItems are ignored, so ItemsChanged fires only
        /// when the set of hidden items changes.
        /// </summary>
        private void Dashboard_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DashboardViewModel.HiddenItems))
                return;

            ItemsChanged?.Invoke(this, EventArgs.Empty);
        }


        public DashboardViewModel Dashboard { get; set; }
        #region Dashboard
        private string GetDashboard()
        {
            // A transparent colour is sent as null, and any other colour as its
            // ColorTranslator.ToHtml form. The Select projections are lazy and are enumerated
            // while the object is serialized. The item Guid sent here is the key that the item
            // handlers below parse back.
            return
                JsonConvert.SerializeObject(new
                {
                    Targets = Dashboard.Targets.Select(t => GetTarget(t)),
                    Presets = Dashboard.TargetsEditorViewModel.Presets.Select(t => GetTarget(t)),
                    BackColor = Dashboard.BackColour == System.Drawing.Color.Transparent ? null : System.Drawing.ColorTranslator.ToHtml(Dashboard.BackColour),
                    Items = Dashboard.Items.Select(item => new
                    {
                        Caption = item.Caption,
                        IsHidden = item.IsHidden,
                        Guid = item.DashboardItem.Guid,
                        BorderColour = item.BorderColour == System.Drawing.Color.Transparent ? null : System.Drawing.ColorTranslator.ToHtml(item.BorderColour),
                        BorderThickness = item.BorderThickness,
                        DisplayZoomControls = item.DisplayZoomControls,
                        ShowTitle = item.ShowTitle,
                        ShowFooter = item.ShowFooter
                    })
                });
        }
        #endregion

        private string SetDashboard(Dictionary<string, string> query)
        {
            // The query must contain backColor, or the dictionary lookup throws. FromHtml turns a
            // value such as "#FF0000" back into a Color.
            Dashboard.BackColour = System.Drawing.ColorTranslator.FromHtml(query["backColor"]);
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Converts <see cref="DashboardTargetViewModel"/> object to an anonymous object with the equivalent logical values.
        /// </summary>
        /// <param name="target"><see cref="DashboardTargetViewModel"/> object to convert</param>
        private object GetTarget(DashboardTargetViewModel target)
        {
            // SetTarget reads the same property names back, except Name and Target, which it never
            // writes. TargetID is sent under the name Target, and SetActiveTarget matches that
            // value as id.
            return new
            {
                Name = target.Name,
                Description = target.Description,
                IsForPrinting = target.IsForPrinting,
                UnitOfMeasure = target.UnitOfMeasure,
                IsLandscape = target.IsLandscape,
                LowerRange = target.LowerRange,
                UpperRange = target.UpperRange,
                Rows = target.Rows,
                Columns = target.Columns,
                ViewedRows = target.ViewedRows,
                ViewedColumns = target.ViewedColumns,
                Target = target.TargetID,
                LockAspectRatio = target.LockAspectRatio,
                Ratio = target.Ratio
            };
        }

        /// <summary>
        /// Sets the properties of <see cref="DashboardViewModel.ActiveTarget"/> to the logical values indicated by <paramref name="json"/>.
        /// </summary>
        /// <param name="query">Dictionary containing the query arguments.</param>
        /// <param name="json">This should be JSON representing the <see cref="DashboardTargetViewModel"/> object.</param>
        private string SetTarget(Dictionary<string, string> query, string json)
        {
            // The body is read as a dynamic JObject, so each assignment below converts its token
            // to the property's type at run time. ActiveTarget must already be set, for example by
            // /setactivetarget, or the first assignment throws.
            dynamic data = JsonConvert.DeserializeObject(json);

            Dashboard.ActiveTarget.Description = data.Description;
            Dashboard.ActiveTarget.IsForPrinting = data.IsForPrinting;
            Dashboard.ActiveTarget.UnitOfMeasure = data.UnitOfMeasure;
            Dashboard.ActiveTarget.IsLandscape = data.IsLandscape;
            Dashboard.ActiveTarget.LowerRange = data.LowerRange;
            Dashboard.ActiveTarget.UpperRange = data.UpperRange;
            Dashboard.ActiveTarget.Rows = data.Rows;
            Dashboard.ActiveTarget.ViewedRows = data.ViewedRows;
            Dashboard.ActiveTarget.Columns = data.Columns;
            Dashboard.ActiveTarget.ViewedColumns = data.ViewedColumns;
            Dashboard.ActiveTarget.Ratio = data.Ratio;
            Dashboard.ActiveTarget.LockAspectRatio = data.LockAspectRatio;

            return JsonConvert.SerializeObject("ok");
        }

        private string AddTarget(string json)
        {
            // With no body, the new target is added without a preset. With a body, the preset is
            // matched by both Name and Description. If nothing matches, SelectedPreset also ends
            // up null.
            if (json == null)
            {
                Dashboard.TargetsEditorViewModel.SelectedPreset = null;
            }
            else
            {
                dynamic data = JsonConvert.DeserializeObject(json);
                Dashboard.TargetsEditorViewModel.SelectedPreset = Dashboard.TargetsEditorViewModel.Presets.FirstOrDefault(target => target.Name == (string)data.Name && target.Description == (string)data.Description);
            }

            // The command takes no parameter, so it relies on SelectedPreset having been set just
            // above.
            Dashboard.AddTarget.Execute(null);

            return JsonConvert.SerializeObject("ok");
        }

        private string DeleteTarget(Dictionary<string, string> query)
        {
            // The query is not read. The target deleted is whichever one is currently active.
            Dashboard.DeleteActiveTarget.Execute(null);
            return JsonConvert.SerializeObject("ok");
        }


        private string SetActiveTarget(Dictionary<string, string> query)
        {
            // int.Parse throws if id is missing or not a number.
            int id = int.Parse(query["id"]);

            // An unknown id sets ActiveTarget to null, and a later /settarget would then fail.
            Dashboard.ActiveTarget = Dashboard.Targets.FirstOrDefault(target => target.TargetID == id);
            return JsonConvert.SerializeObject("ok");
        }

        private string SetItemVisibility(Dictionary<string, string> query)
        {
            Guid guid;

            // hide is parsed before the item check, so it is required even when every item is
            // affected. bool.Parse accepts "true" or "False" in any letter case.
            bool hide = bool.Parse(query["hide"]);

            // If item is missing or not a valid Guid, the request applies to all items; for
            // example, hide=true alone runs HideAllItems. A valid Guid that matches no item
            // changes nothing.
            if (query.ContainsKey("item") && Guid.TryParse(query["item"], out guid))
            {
                DashboardItemViewModel viewModel = Dashboard.Items.FirstOrDefault(i => i.DashboardItem.Guid.Equals(guid));
                if (viewModel != null)
                    viewModel.IsHidden = hide;
            }
            else
            {
                if (hide)
                    Dashboard.HideAllItems.Execute(null);
                else
                    Dashboard.ShowAllItems.Execute(null);
            }

            return JsonConvert.SerializeObject("ok");
        }

        private string ExecuteItemCommand(Dictionary<string, string> query)
        {
            Guid guid;

            // If guid does not parse or matches no item, the earlier ActiveItem is kept, and the
            // command acts on that item.
            if (Guid.TryParse(query["guid"], out guid))
            {
                DashboardItemViewModel active = Dashboard.Items.FirstOrDefault(i => i.DashboardItem.Guid.Equals(guid));
                if (active != null)
                    Dashboard.ActiveItem = active;
            }

            if (Dashboard.ActiveItem != null)
            {
                // The command is lower-cased, so "ApplyToAll" matches "applytoall". An unknown
                // command does nothing, but the handler still returns "ok".
                string command = query["command"].ToLower();

                switch (command)
                {
                    case "edit":
                        // The edit is queued on the current thread's dispatcher instead of running
                        // inline, so this handler returns first. The lambda reads ActiveItem only
                        // when it runs.
                        var dispatcher = Dispatcher.CurrentDispatcher;

                        dispatcher.InvokeAsync(new Action(() => Dashboard.ActiveItem.Edit.Execute(null)));
                        break;
                    case "delete":
                        Dashboard.ActiveItem.Delete.Execute(null);
                        break;
                    case "applytoall":
                        Dashboard.ActiveItem.ApplySettingToAllConfigs.Execute(null);
                        break;
                    case "edittitle":
                        Dashboard.ActiveItem.Title.Edit.Execute(null);
                        break;
                    case "editfooter":
                        Dashboard.ActiveItem.Footer.Edit.Execute(null);
                        break;
                }
            }

            return JsonConvert.SerializeObject("ok");
        }

        private string ToggleItemHighlight(Dictionary<string, string> query)
        {
            Guid guid;

            // showHighlight is parsed only when guid is valid, so a bad guid hides a missing or
            // malformed showHighlight.
            if (Guid.TryParse(query["guid"], out guid))
            {
                DashboardItemViewModel item = Dashboard.Items.FirstOrDefault(i => i.DashboardItem.Guid.Equals(guid));
                bool showHighlight = bool.Parse(query["showHighlight"]);

                if(item != null)
                {
                    // The colour is set to gray whether the highlight is being shown or hidden.
                    item.HighlightColour = System.Drawing.Color.Gray;
                    item.IsHighlighted = showHighlight;
                }
            }

            return JsonConvert.SerializeObject("ok");
        }

        private string SetItem(string json)
        {
            Guid guid;

            // This body uses lower-camel keys such as guid and borderColour, unlike the PascalCase
            // names that GetDashboard sends.
            dynamic item = JsonConvert.DeserializeObject(json);

            if (Guid.TryParse((string)item.guid, out guid))
            {
                // ActiveItem is replaced even when nothing matches, so an unknown Guid leaves it
                // null.
                Dashboard.ActiveItem = Dashboard.Items.FirstOrDefault(i => i.DashboardItem.Guid.Equals(guid));

                if(Dashboard.ActiveItem != null)
                {
                    // Explicit casts turn each dynamic token into the property's type. A missing
                    // or malformed value makes the cast or FromHtml throw after ActiveItem has
                    // already changed.
                    Dashboard.ActiveItem.BorderColour = System.Drawing.ColorTranslator.FromHtml((string)item.borderColour);
                    Dashboard.ActiveItem.BorderThickness = (double)item.borderThickness;
                    Dashboard.ActiveItem.DisplayZoomControls = (bool)item.displayZoomControls;
                    Dashboard.ActiveItem.ShowTitle = (bool)item.showTitle;
                    Dashboard.ActiveItem.ShowFooter = (bool)item.showFooter;
                }
            }

            return JsonConvert.SerializeObject("ok");
        }
    }
}
