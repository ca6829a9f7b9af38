/*
 * Connects a JSON request channel to a MemberSearchViewModel: the constructor registers three
 * routes, and each handler takes the incoming JSON and returns a JSON string. SetContext must run
 * before the handlers, because it stores the connection and builds the property list that
 * GetSearchParams and GetSelectionDisplayCaptions read. GetSearchParams reports the current
 * criteria and can first record a chosen display property. DoSearch copies posted criteria into
 * the view model, runs its Search command and returns columns and members.
 * GetSelectionDisplayCaptions then fills each posted member's displayCaption using the remembered
 * property.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Linq;
using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.ViewModel.Interfaces;
using static TalmeVio.ViewModel.ViewModels.ReportDefinition.MemberSearchCriteriaViewModel;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.VueControllers
{
    public class MemberSearchVueController : VueController
    {
        public MemberSearchVueController(ApplicationContext ctx, IVueController ctrl, MemberSearchViewModel vm) : base(ctx, ctrl)
        {
            ViewModel = vm;
            // The view model's SingleMembersOnly flag is switched on for every search started
            // through this controller.
            ViewModel.SingleMembersOnly = true;
            // Each route hands only the request's incomingJson to its handler and returns the
            // handler's JSON string as the response.
            Handlers.Add("/getsearchparams", args => GetSearchParams(args.incomingJson));
            Handlers.Add("/dosearch", args => DoSearch(args.incomingJson));
            Handlers.Add("/getselectiondisplaycaptions", args => GetSelectionDisplayCaptions(args.incomingJson));
        }

        private Connection _connection;

        /// <summary>
        /// Property name remembered from the last GetSearchParams call that carried JSON; it stays
        /// null until then and is what GetSelectionDisplayCaptions looks up.
        /// </summary>
        private string _displayProp;

        /// <summary>
        /// Property choices sent to the client; it stays null until SetContext runs, so
        /// GetSearchParams would throw when it enumerates it.
        /// </summary>
        private List<MemberPropertyDropdownViewModel> _standardProps;

        public MemberSearchViewModel ViewModel
        {
            get; set;
        }

        public void SetContext(Connection connection, Dimension hierarchy, SearchStringTypes defaultType, List<string> searchBelow = null, DimensionSlicer slicer = null)
        {
            _connection = connection;
            ViewModel.SetContext(connection, hierarchy, searchBelow, slicer);
            // The default type is chosen from the view model's own SearchTypes list, so the
            // selection is one of the offered items.
            ViewModel.SearchCriteria.SelectedSearchType = EnumViewModelHelper.SetSelectedItem(ViewModel.SearchCriteria.SearchTypes, defaultType);

            _standardProps = new List<MemberPropertyDropdownViewModel>
            {
                new MemberPropertyDropdownViewModel("MEMBER_CAPTION", TextResources.GetString("Caption"))
            };

            // The caption entry is always offered; unique name, key, name and parent unique name
            // are added only when the provider reports support for "MEMCAPPROP".
            if (dhl.DataEngine.GetProviderSupportsProp(connection, "MEMCAPPROP"))
            {
                _standardProps.AddRange(new[]
                {
                    new MemberPropertyDropdownViewModel("MEMBER_UNIQUE_NAME", TextResources.GetString("UniqueName")),
                    new MemberPropertyDropdownViewModel("MEMBER_KEY", TextResources.GetString("MemberKey")),
                    new MemberPropertyDropdownViewModel("MEMBER_NAME", TextResources.GetString("MemberName")),
                    new MemberPropertyDropdownViewModel("PARENT_UNIQUE_NAME", TextResources.GetString("ParentUniqueName"))
                });
            }
        }

        private string GetSearchParams(string json)
        {
            // With null or empty JSON the current selection is left alone and the existing
            // parameters are simply returned.
            if (!string.IsNullOrEmpty(json))
            {
                // The posted object is expected to carry name and caption; it sets both the
                // selected property and _displayProp.
                dynamic args = JsonConvert.DeserializeObject(json);
                SetSelectedMemberProperty(args);
                _displayProp = (string)args.name;
            }

            return JsonConvert.SerializeObject(new
            {
                searchText = ViewModel.SearchCriteria.SearchText,
                type = ViewModel.SearchCriteria.SelectedSearchType.Value,
                limitByLevel = ViewModel.SearchCriteria.LimitByLevel,
                level = ViewModel.SearchCriteria.LevelPicker.SelectedLevel?.Name,
                levels = ViewModel.SearchCriteria.LevelPicker.Nodes.Select(n => new { value = n.Name, caption = n.Caption }),
                property = ViewModel.SearchCriteria.SelectedMemberProperty == null ?
                          null
                          : new
                          {
                              name = ViewModel.SearchCriteria.SelectedMemberProperty?.Name,
                              caption = ViewModel.SearchCriteria.SelectedMemberProperty.Caption
                          },
                properties = MemberPropertiesJson,
                caseSensitivity = ViewModel.SearchCriteria.SelectedCaseSensitivity?.Value,
                caseSensitivityTypes = ViewModel.SearchCriteria.CaseSensitivityTypes.Select(c => new { value = c.Value, caption = c.DisplayText })
            });
        }

        /// <summary>
        /// Each property is sent with its Name under both value and name, so the client can read
        /// either key.
        /// </summary>
        private object MemberPropertiesJson => _standardProps.Select(p => new { value = p.Name, name = p.Name, caption = p.Caption });

        private string DoSearch(string json)
        {
            // Every criterion is overwritten from the posted object before searching; type and
            // caseSensitivity are parsed from their enum names.
            dynamic args = JsonConvert.DeserializeObject(json);

            ViewModel.SearchCriteria.SearchText = (string)args.searchText;
            ViewModel.SearchCriteria.SelectedSearchType = EnumViewModelHelper.SetSelectedItem(ViewModel.SearchCriteria.SearchTypes, Enum.ParseEnum<SearchStringTypes>((string)args.type));
            ViewModel.SearchCriteria.LimitByLevel = (bool)args.limitByLevel;
            ViewModel.SearchCriteria.LevelPicker.SelectLevel((string)args.level);
            SetSelectedMemberProperty(args.property);
            ViewModel.SearchCriteria.SelectedCaseSensitivity = EnumViewModelHelper.SetSelectedItem(ViewModel.SearchCriteria.CaseSensitivityTypes, Enum.ParseEnum<CaseSensitivities>((string)args.caseSensitivity));

            // Columns and results are read as soon as Execute returns, so the reply holds whatever
            // the command has filled in by then.
            ViewModel.Search.Execute(null);

            var res = new
            {
                columns = ViewModel.ResultColumns
                                    .Where(col => col.Header.GetType() == typeof(string))
                                    .Select(col => new { header = col.Header, dataField = col.DisplayMemberBinding }),
                members = ViewModel.Results.Select(result => new
                {
                    caption = result.Caption,
                    values = result.Values,
                    uniqueName = result.UniqueName
                })
            };

            return JsonConvert.SerializeObject(res);
        }

        private void SetSelectedMemberProperty(dynamic prop)
        {
            // A new dropdown entry is built from the posted name and caption rather than matched
            // against _standardProps.
            ViewModel.SearchCriteria.SelectedMemberProperty = new MemberPropertyDropdownViewModel((string)prop.name, (string)prop.caption);
        }

        private string GetSelectionDisplayCaptions(string json)
        {
            dynamic members = JsonConvert.DeserializeObject(json);

            // Each element is expected to hold an item with caption and uniqueName; displayCaption
            // is added to that item in place.
            foreach (var m in members)
            {
                string caption = (string)m.item.caption;

                try
                {
                    // If the lookup throws, the posted caption is kept, so a member captioned
                    // "North" with no readable property still displays "North".
                    caption = dhl.DataEngine.GetMemberProp(_connection, (string)m.item.uniqueName, _displayProp);
                }
                catch
                {
                    // leave as title
                }

                m.item.displayCaption = caption;
            }

            // The same posted structure is returned, now with a displayCaption on every item.
            return JsonConvert.SerializeObject(members);
        }
    }
}
