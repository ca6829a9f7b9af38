/*
 * Keeps a per-connection alias table in the data engine's alias registry and creates and registers
 * one the first time a connection gets an alias. After each change it clears the engine cache,
 * does a full alias rebuild and rebuilds every report in the workbook, unless rebuilding is
 * suspended through the disposable from SuspendRebuilding, which runs one rebuild when disposed.
 * The second half finds member properties that look like aliases, meaning their name or caption
 * contains "Alias". It turns their use as captions on or off for grids and freestyle reports, and
 * AliasQuality picks the best property where several qualify.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Controller
{
    using TalmeVio.Data;
    using TalmeVio.Data.Access;
    using TalmeVio.Data.Alias;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model;
    using TalmeVio.Model.Freestyle;
    using TalmeVio.Resources;

    public class CubeAliasController
    {
        DataEngine _de;
        Workbook _wb;
        ITalmeVioLogger _logger;
        /// <summary>
        /// Set while a SuspendRebuildHandler is open; AliasesUpdated returns early while it is
        /// true.
        /// </summary>
        bool _rebuildSuspended;

        /// <summary>
        /// Text looked for in property names and captions; AliasQuality ranks an exact match above
        /// a substring match.
        /// </summary>
        const string AliasPropIdentifier = "Alias";

        public CubeAliasController(DataEngine de, Workbook wb, ITalmeVioLogger logger = null)
        {
            _de = de;
            _wb = wb;
            _logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        /// <summary>
        /// Removes the alias table of each workbook connection from the engine but, unlike the Add
        /// methods, does not trigger a rebuild.
        /// </summary>
        public void Unregister()
        {
            foreach (var conn in _wb.Connections)
            {
                _de.Aliases.UnregisterAliases(conn);
            }
        }

        public void AddDimensionAlias(Connection conn, string uniqueName, string alias)
        {
            AddAlias(conn, Schemas.Dimensions, uniqueName, alias);
        }

        public void AddHierarchyAlias(Connection conn, string uniqueName, string alias)
        {
            AddAlias(conn, Schemas.Hierarchies, uniqueName, alias);
        }

        /// <summary>
        /// The guid picks the schema the caption is filed under; an existing table for the
        /// connection is reused so aliases accumulate across calls.
        /// </summary>
        void AddAlias(Connection conn, Guid guid, string uniqueName, string alias)
        {
            ConnectionAlias aliases;
            if (!_de.Aliases.TryGetAliases(conn, out aliases))
            {
                aliases = new ConnectionAlias();
                _de.Aliases.RegisterAliases(conn, aliases);
            }

            aliases.SetCaption(guid, uniqueName, alias);

            AliasesUpdated();
        }

        public void AddMemberAlias(Connection conn, string uniqueName, string alias)
        {
            ConnectionAlias aliases;
            if (!_de.Aliases.TryGetAliases(conn, out aliases))
            {
                aliases = new ConnectionAlias();
                _de.Aliases.RegisterAliases(conn, aliases);
            }

            aliases.SetCaption(Schemas.Members, uniqueName, alias);

            var memHierUniqueName = _de.GetMemberProp(conn, uniqueName, "HIERARCHY_UNIQUE_NAME");
            // A member alias is also filed under the Measures schema when the member's hierarchy
            // equals the cube's measures hierarchy, compared as the strings the engine returns.
            if (memHierUniqueName == _de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
            {
                aliases.SetCaption(Schemas.Measures, uniqueName, alias);
            }

            AliasesUpdated();
        }

        /// <summary>
        /// Same get-or-create-then-rebuild sequence as AddAlias, with the change itself passed in
        /// as a delegate.
        /// </summary>
        void SetAliases(Connection conn, Action<ConnectionAlias> setAliases)
        {
            ConnectionAlias aliases;
            if (!_de.Aliases.TryGetAliases(conn, out aliases))
            {
                aliases = new ConnectionAlias();
                _de.Aliases.RegisterAliases(conn, aliases);
            }

            setAliases(aliases);

            AliasesUpdated();
        }

        public void AddMemberPropertyAliasForLevel(Connection conn, string levelUniqueName, string propertyName)
        {
            SetAliases(conn, ca => ca.SetPropertyForLevel(levelUniqueName, propertyName));
        }

        public void AddMemberPropertyAliasForLevel(Connection conn, string levelUniqueName, IAliasGenerator gen)
        {
            SetAliases(conn, ca => ca.SetPropertyForLevel(levelUniqueName, gen));
        }

        public void AddMemberPropertyAliasForHierarchy(Connection conn, string hierUniqueName, string propertyName)
        {
            SetAliases(conn, ca => ca.SetPropertyForHierarchy(hierUniqueName, propertyName));
        }

        public void AddMemberPropertyAliasForHierarchy(Connection conn, string hierUniqueName, IAliasGenerator gen)
        {
            SetAliases(conn, ca => ca.SetPropertyForHierarchy(hierUniqueName, gen));
        }

        void AliasesUpdated()
        {
            if (_rebuildSuspended)
            {
                return;
            }

            // Order matters here: the cache is cleared and aliases rebuilt before the reports, so
            // each report is rebuilt against the updated alias set.
            _de.ClearCache();
            _de.RebuildAliases(RebuildOptions.Full);

            foreach (var report in _wb.ReportObjects)
            {
                _de.RebuildReport(report);
            }
        }

        /// <summary>
        /// Typical use is wrapping several Add calls in a using block so they cause one rebuild at
        /// Dispose instead of one each. The flag is a single bool, so disposing any handler resumes
        /// rebuilding, and every Dispose rebuilds even if nothing changed.
        /// </summary>
        public IDisposable SuspendRebuilding()
        {
            return new SuspendRebuildHandler(this);
        }

        private class SuspendRebuildHandler : IDisposable
        {
            CubeAliasController _cac;

            internal SuspendRebuildHandler(CubeAliasController cac)
            {
                _cac = cac;
                _cac._rebuildSuspended = true;
            }

            public void Dispose()
            {
                _cac._rebuildSuspended = false;
                _cac.AliasesUpdated();
            }
        }


        /// <summary>
        /// For example, a property named "CUSTOMER_ALIAS" matches by name (ordinal,
        /// case-insensitive), and a caption "Alias (EN)" matches by caption (current culture). A
        /// dictionary without either key throws KeyNotFoundException.
        /// </summary>
        private Func<Dictionary<string, string>, bool> GetIsPropAnAliasChecker(Connection conn)
        {
            return props => props["PROPERTY_NAME"].Contains(AliasPropIdentifier, StringComparison.OrdinalIgnoreCase)
                        || props["PROPERTY_CAPTION"].Contains(AliasPropIdentifier, StringComparison.CurrentCultureIgnoreCase);
        }



        public bool HasAliasMemberProperties(Connection conn)
        {
            var isAlias = GetIsPropAnAliasChecker(conn);
            var membProps = _de.GetMemberProperties(conn);
            // An empty property list yields false.
            return membProps.Any(isAlias);
        }

        public bool AreAliasMemberPropertiesOn(Grid grid)
        {
            // Without property-as-caption display on the grid the answer is always false, whatever
            // properties the axes hold.
            if (ControllerExtensions.IsUsingPropertyAsCaption(grid))
            {
                var axes = new[] { Axes.Columns, Axes.Rows };
                return axes.Select(ax => new { ax, axis = grid.Report.Axes[ax] })
                           // properties may be explicity or implicitly added to dimensions on an axis
                           // if using dimensions, check each dimension individually
                           .Select(a => a.axis.UsingDimensionSelections ?
                                        a.axis.Dimensions.Select(d=>d.MemberProperties) :
                                        new[] { a.axis.MemberProperties })
                           .All(propSets => propSets.Any());
            }

            return false;
        }

        public void ToggleMemberPropertyAliases(Grid grid)
        {
            // The new state is the opposite of what AreAliasMemberPropertiesOn reports now.
            var toggleOn = !AreAliasMemberPropertiesOn(grid);
            ToggleMemberPropertyAliases(grid, toggleOn);
        }

        public void ToggleMemberPropertyAliases(Grid grid, bool toggleOn)
        {
            var conn = grid.Report.Connection;
            var isAlias = GetIsPropAnAliasChecker(conn);

            var axes = new[] {Axes.Columns, Axes.Rows};
            // Turning on always switches display to the property in the same cell, but only
            // dimensions with no member properties get alias properties filled in. Axes without
            // dimension selections only get the display change.
            if (toggleOn)
            {
                grid.MemberPropertyInSeperateCell = false;
                grid.MemberPropertyDisplayStyle = Grid.MemberPropertyDisplayStyles.Property;

                foreach(var ax in axes)
                {
                    var axis = grid.Report.Axes[ax];

                    // properties may be explicity or implicitly added to dimensions on an axis
                    // if using dimensions,
                    // only add properties to dimensions that don't already contain or exclude properties (or alias properties) to avoid overriding the user's settings
                    if (axis.UsingDimensionSelections)
                    {
                        var dims = axis.Dimensions.Where(d => d.MemberProperties.Count == 0);
                        foreach (var d in dims)
                        {
                            // The dimension's hierarchy properties are filtered to alias-like ones
                            // and grouped per level, and each level keeps its highest AliasQuality
                            // property, with ties broken by caption ignoring case. E.g. a level
                            // with "Alias" (2) and "Short Alias" (1) keeps "Alias".
                            var hierMemProps = _de.GetMemberPropertiesByHierarchy(conn, d.UniqueName)
                                                  .Where(prop => isAlias(prop));

                            // if there are multiple alias properties for a single hierarchy defined in more than one level, choose the best one for each
                            var levelExclusiveMemProps = hierMemProps.GroupBy(prop => prop["LEVEL_UNIQUE_NAME"]).Select(lvlProps => lvlProps)
                                .Select(grp => grp.OrderByDescending(AliasQuality)
                                                  .ThenBy(mp => mp["PROPERTY_CAPTION"], StringComparer.CurrentCultureIgnoreCase).First());


                            d.MemberProperties.Clear();
                            // Each chosen metadata dictionary is wrapped as a MemberProperty,
                            // giving at most one per level.
                            d.MemberProperties.AddRange(levelExclusiveMemProps.Select(mp => new MemberProperty(mp)));
                        }
                    }
                }
            }
            else
            {
                // Turning off only switches display back to the member; properties added to
                // dimensions stay in place.
                grid.MemberPropertyInSeperateCell = false;
                grid.MemberPropertyDisplayStyle = Model.Grid.MemberPropertyDisplayStyles.Member;
            }
        }

        public bool AreAliasMemberPropertiesOn(FreestyleReport ff)
        {
            // On means the render flag is set and at least one member has a property mapped.
            return ff.RenderMemberPropertiesAsCaptions && ff.MemberPropertiesToRender.Any();
        }

        public void ToggleMemberPropertyAliases(FreestyleReport ff)
        {
            var toggleOn = !AreAliasMemberPropertiesOn(ff);
            ToggleMemberPropertyAliases(ff, toggleOn);
        }

        public void ToggleMemberPropertyAliases(FreestyleReport ff, bool toggleOn)
        {
            var conn = ff.Connection;
            var isAlias = GetIsPropAnAliasChecker(conn);

            if (toggleOn)
            {
                // The render flag is set regardless; the mapping below is only pre-populated when
                // the connection supports "MEM_FROM_ALIAS".
                ff.RenderMemberPropertiesAsCaptions = true;

                // we are only pre-populating a list of what alias properties are on the report by default.
                // but caption as property is global in TalmeVio Report (#) => FF
                if (_de.GetConnectionSupportsProp(ff.Connection, "MEM_FROM_ALIAS"))
                {
                    // Unique names come from column members, row members and filter-axis
                    // dimensions. The same name can appear more than once, which the ContainsKey
                    // check below absorbs.
                    var allMemInfos = Enumerable.Empty<string>();
                    if (ff.MembersOnColumns != null)
                        allMemInfos = allMemInfos.Concat(ff.MembersOnColumns.Select(x => x.UniqueName));
                    if (ff.MembersOnRows != null)
                        allMemInfos = allMemInfos.Concat(ff.MembersOnRows.Select(x => x.UniqueName));

                    var sliceMems = ff.Report.Axes[Axes.Filters].Dimensions;
                    if (sliceMems.Any())
                        allMemInfos = allMemInfos.Concat(sliceMems.Select(x => x.UniqueName));

                    

                    foreach (var memUname in allMemInfos)
                    {
                        // Members that already have a mapping keep it, so earlier choices are not
                        // replaced.
                        if(!ff.MemberPropertiesToRender.ContainsKey(memUname))
                        {
                            // Picks the highest AliasQuality property, then the first caption in
                            // default string order (case-sensitive, unlike the grid path).
                            // FirstOrDefault gives null when the hierarchy has no alias-like
                            // property, and that member gets no entry.
                            var alias = _de.GetMemberPropertiesByHierarchy(conn, memUname)
                                         .Where(prop => isAlias(prop))
                                         .OrderByDescending(memProp => AliasQuality(memProp))
                                         .ThenBy(memProp => memProp["PROPERTY_CAPTION"])
                                         .FirstOrDefault();

                            if (alias != null)
                            {
                                // The property name, not its caption, is what gets stored.
                                ff.MemberPropertiesToRender[memUname] = alias["PROPERTY_NAME"];
                            }
                        }
                    }
                }
            }
            else
            {
                // The existing map is left intact, so turning on again reuses those picks.
                ff.RenderMemberPropertiesAsCaptions = false;
            }
        }

     

        /// <summary>
        /// Scores 2 for an exact name or caption match, 1 for a substring match and 0 otherwise.
        /// E.g. "ALIAS" scores 2, "Alias_EN" 1, "Code" 0. Both callers filter with the alias
        /// checker first, so the properties they rank score 1 or 2.
        /// </summary>
        int AliasQuality(Dictionary<string,string> memPropMeta)
        { 
            var propName = memPropMeta["PROPERTY_NAME"];
            var propCaption = memPropMeta["PROPERTY_CAPTION"];


            if (propName.Equals(AliasPropIdentifier, StringComparison.OrdinalIgnoreCase) ||
               propCaption.Equals(AliasPropIdentifier, StringComparison.CurrentCultureIgnoreCase))
            {
                return 2;

            }
            else if (propName.Contains(AliasPropIdentifier, StringComparison.OrdinalIgnoreCase) ||
                     propCaption.Contains(AliasPropIdentifier, StringComparison.CurrentCultureIgnoreCase))
            {
                return 1;
            }

            return 0;
        }
    }
}
