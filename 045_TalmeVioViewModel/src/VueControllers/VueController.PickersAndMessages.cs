/*
 * Restores member picker selections from dynamic definitions, and turns a picker's state back into
 * an anonymous object with the matching fields. It also supplies the white-label primary colour as
 * separate HSL parts, opens help pages and builds the message objects that carry text and an icon
 * type. SetMemberPickerSelection and GetMemberPickerSelectionJson are counterparts. Both use the
 * range and isCurrentMember fields.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class VueController
    {
        /// <summary>
        /// Hue in degrees, saturation and lightness as 0..1 fractions. Only the avant and dorrilia
        /// colours are read by the PrimaryColour properties.
        /// </summary>
        private static readonly HSLColor _lordanorColour = new HSLColor(168, 1.0, 0.34);
        private static readonly HSLColor _talmevioColour = new HSLColor(204, 0.77, 0.44);
        private static readonly HSLColor _avantColour = new HSLColor(151, 0.47, 0.41);
        private static readonly HSLColor _dorriliaColour = new HSLColor(225, 0.81, 0.58);


        /// <summary>
        /// Branches are tried in order: a range address wins over isCurrentMember, which wins over
        /// uniqueName. A definition with none of them leaves the picker unchanged.
        /// </summary>
        protected void SetMemberPickerSelection(MemberPickerViewModel picker, Dictionary<string, string> query, dynamic def)
        {
            if (def.range != null && def.range.address != null)
            {//it's range type variable from spreadSheet
                string spreadSheetName = (string)def.range.worksheet;
                string address = (string)def.range.address;
                var range = GetRange(query, spreadSheetName, address);
                picker.SetRange(range);
            }
            else if (def.isCurrentMember != null && (bool)def.isCurrentMember)
            {// current member selected
                MemberSelection currentMemberSelection = new MemberSelection(new CurrentMember(), MemberSelectionType.Exclude, 0);
                picker.MemberSelected(currentMemberSelection);
            }
            else if (!string.IsNullOrEmpty((string)def.uniqueName))
            {//it's memberselection type variable from spreadsheet
                picker.MemberSelected((string)def.uniqueName);
            }
        }

        protected object GetMemberPickerSelectionJson(MemberPickerViewModel picker)
        {
            // isCurrentMember is true only when a value is selected and the selection's item is a
            // CurrentMember. This is the flag that SetMemberPickerSelection reads back.
            object res = new
            {
                uniqueName = picker.SelectedUniqueName,
                value = picker.SelectedValue,
                type = OlapObjectType.Member,
                imageType = OlapObjectImageType.Member,
                isCurrentMember = (!string.IsNullOrEmpty(picker.SelectedValue) && picker.GetMemberSelection().Item is CurrentMember)
            };
            object rangeRes = GetRangeVariableJson(new RangeViewModel(dhl, picker.Range, true));
            // When UseRange is set, the range shape replaces the member fields entirely, so the
            // caller gets one shape or the other.
            if (picker.UseRange)
                return rangeRes;
            return res;
        }

        /// <summary>
        /// Every white label other than avant gets the dorrilia colour.
        /// </summary>
        public double PrimaryColourH => WhiteLabelController.IsAvant(dhl.LicenseCheck.WhiteLabelType) ? _avantColour.H : _dorriliaColour.H;
        /// <summary>
        /// S and L use the same white-label test as H, so all three parts always come from one
        /// colour.
        /// </summary>
        public double PrimaryColourS => WhiteLabelController.IsAvant(dhl.LicenseCheck.WhiteLabelType) ? _avantColour.S : _dorriliaColour.S;
        public double PrimaryColourL => WhiteLabelController.IsAvant(dhl.LicenseCheck.WhiteLabelType) ? _avantColour.L : _dorriliaColour.L;

        /// <summary>
        /// The query must hold a "page" key, or the indexer throws KeyNotFoundException. Three page
        /// names map to dedicated docs pages. Any other name, such as "Foo", is appended to the
        /// help base address. The reply is the JSON string "ok" whatever the page.
        /// </summary>
        protected string ShowHelp(Dictionary<string, string> query)
        {
            string p = query["page"];
            string url = "https://help.example/" + p;
            switch (p)
            {
                case "ConnectionEditor":
                    url = "https://docs.example/connect-to-your-data";
                    break;
                case "Report_Designer":
                    url = "https://docs.example/design-reports";
                    break;
                case "Hierarchy_Editor":
                    url = "https://docs.example/hierarchy-editor";
                    break;
            }
            ProcessExtensions.TryOpenWebsite(url);
            return JsonConvert.SerializeObject("ok");
        }


        /// <summary>
        /// Only the exception's Message is kept. The stack trace and inner exceptions are dropped.
        /// </summary>
        protected object CreateError(Exception ex, MessageBoxImage image = MessageBoxImage.Error) => CreateMessage(ex.Message, image);

        protected object CreateMessage(string text, MessageBoxImage image)
        {
            // Error, Warning and Information pass through unchanged, along with enum aliases such
            // as Stop and Asterisk that share their values. Any other value, such as Question or
            // None, becomes Error.
            switch (image)
            {
                case MessageBoxImage.Error:
                case MessageBoxImage.Warning:
                case MessageBoxImage.Information:
                    break;
                default:
                    image = MessageBoxImage.Error; // Define red error as default to handle case where unexpected MessageBoxImage is returned 
                    break;
            }
            return new { text = text, image = image };
        }
    }
}
