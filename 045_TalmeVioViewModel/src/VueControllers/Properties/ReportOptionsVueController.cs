/*
 * Exposes a report options view model to a Vue front end through two routes. One route reads the
 * current settings into a JSON object. The other parses JSON sent back and writes each setting
 * onto the same view model. Both routes share the ReportOptions instance given at construction.
 * The write side reads back the flag names the read side emits, so renaming a name on one side
 * alone breaks the round trip.
 */
using System;

using Newtonsoft.Json;

namespace TalmeVio.ViewModel.VueControllers.Properties
{
   public class ReportOptionsVueController : VueController
    {
        /// <summary>
        /// Constructor for a report options Vue controller
        /// </summary>
        /// <param name="ctx">Current local application context</param>
        /// <param name="ctrl">Parent Vue controller</param>
        /// <param name="vm">View Model being used</param>
        public ReportOptionsVueController(ApplicationContext ctx, Interfaces.IVueController ctrl, ReportOptionsViewModel vm) : base(ctx,ctrl)
        {
            ReportOptions = vm;
            // Both routes are registered in the constructor, so they are ready as soon as the
            // controller exists; the get route ignores its arguments.
            Handlers.Add("/getreportoptions", delegate (VueHandlerParameters args) { return GetReportOptions(); });
            Handlers.Add("/setreportoptions", delegate (VueHandlerParameters args) { return SetReportOptions(args.incomingJson); });
        }

        //********************************************************************
        // OBJECTS
        //********************************************************************
        #region Objects

        public ReportOptionsViewModel ReportOptions { get; private set; }

        #endregion

        //********************************************************************
        // METHODS
        //********************************************************************
        #region Methods

        private string GetReportOptions()
        {
            // An anonymous object makes the JSON property names exactly these camel-case
            // identifiers; defaultMemberTypes is sent but never read back by SetReportOptions.
            var o = new
            {
                hasMdxColonRange = ReportOptions.HasMdxColonRange,
                mdxColonRange = GetRangeVariableJson(ReportOptions.MdxColonRange),

                warnOnInvalidMembers = ReportOptions.WarnOnInvalidMembers,
                replaceZeroWithNull = ReportOptions.ReplaceZeroWithNull,
                excludeCalcMembers = ReportOptions.ExcludeCalcMembers,
                useDefaultMemberForEmptySelections = ReportOptions.UseDefaultMemberForEmptySelections,

                defaultMemberTypes = ReportOptions.DefaultMemberTypes,
                defaultMemberType = ReportOptions.DefaultMemberType,

                whereClauseStyle = ReportOptions.WhereClauseStyle,
                whereClauseUseExisting = ReportOptions.WhereClauseUseExisting,

                writeSubSelectForSelectAxes = ReportOptions.WriteSubSelectForSelectAxes,
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(o);
        }

        private string SetReportOptions(string json)
        {

            // Untyped deserialisation gives a dynamic tree, so a missing or mistyped property only
            // fails when its cast below runs, and any settings assigned before that point stay
            // changed.
            dynamic stuff = Newtonsoft.Json.JsonConvert.DeserializeObject(json);

            ReportOptions.HasMdxColonRange = (bool)stuff.hasMdxColonRange;
            // The range is replaced only when the flag is on and an address is present; otherwise
            // the existing MdxColonRange is left as it was.
            if (ReportOptions.HasMdxColonRange && stuff.mdxColonRange.range.address != null)
            {
                // The typed address goes through a throwaway RangeViewModel's CheckTypedAddress,
                // and the Range it produces is passed to the stored range with SetRange.
                var m = new RangeViewModel(dhl, true);
                m.CheckTypedAddress((string)stuff.mdxColonRange.range.address);
                ReportOptions.MdxColonRange.SetRange(m.Range);
            }

            ReportOptions.WarnOnInvalidMembers = (bool)stuff.warnOnInvalidMembers;
            ReportOptions.ReplaceZeroWithNull = (bool)stuff.replaceZeroWithNull;
            ReportOptions.ExcludeCalcMembers = (bool)stuff.excludeCalcMembers;
            ReportOptions.UseDefaultMemberForEmptySelections = (bool)stuff.useDefaultMemberForEmptySelections;
            ReportOptions.DefaultMemberType = (string)stuff.defaultMemberType;

            // The style arrives as text and is turned into a WhereClauseStyles value by ParseEnum.
            ReportOptions.WhereClauseStyle = Enum.ParseEnum<Data.ReportDefinition.WhereClauseStyles>((string)stuff.whereClauseStyle);
            ReportOptions.WhereClauseUseExisting = (bool)stuff.whereClauseUseExisting;
            ReportOptions.WriteSubSelectForSelectAxes = (bool)stuff.writeSubSelectForSelectAxes;

            // The reply is the JSON-encoded string "ok", not an object.
            return JsonConvert.SerializeObject("ok");
        }
        #endregion
    }
}
