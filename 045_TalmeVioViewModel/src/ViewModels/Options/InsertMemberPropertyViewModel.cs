/*
 * Builds the text of an XL3PropertyLookup worksheet formula from a connection, a hierarchy, a
 * member or range selection and a property name. Each public Init overload goes through the
 * private Init. That method calls the base Init, then SetDimension clears all the state and builds
 * the hierarchy view model with a default property. Only after that are the passed property and
 * selection applied. Choosing a member or a range switches the hierarchy's property list between
 * one level and all levels. GeneratePropertyLookup then writes the formula from the current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels.Options
{
    /// <summary>
    /// View-model to generate a XL3PropertyLookup formula.
    /// </summary>
    public class InsertMemberPropertyViewModel : InsertFormulaViewModel
    {
        public InsertMemberPropertyViewModel(ApplicationContext ctx) 
            : base(ctx)
        {
        }

        public override string HelpUrl { get { return "https://help.example/xl3propertylookup-8eeb7ab7-21e1-48e8-b3b9-7d218a6a023d"; } }

        SelectionItem _memberSelection;

        /// <summary>
        /// Gets or sets the hierarchy to select a member or range from. 
        /// </summary>
        public TalmeVio.ViewModel.ViewModels.ReportDefinition.HierarchyViewModel Hierarchy
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the member or range to look up the propery for.
        /// </summary>
        public SelectionItem MemberSelection
        {
            get
            {
                return _memberSelection;
            }
            set
            {
                if(value != _memberSelection)
                {
                    _memberSelection = value;
                    // With no hierarchy loaded, the selection is only stored and the property
                    // display is left alone.
                    if(Hierarchy != null)
                    {
                        // Clearing the selection or picking a range shows properties for every
                        // level, since a range is not tied to one member's level.
                        if (value == null || value is RangeSelectionItem)
                        {
                            Hierarchy.MemberProperties.ShowPropertiesForAllLevels = true;
                        }
                        else
                        {
                            // Lookup the level for the member, and select it in the properties display.
                            Hierarchy.MemberProperties.ShowPropertiesForAllLevels = false;
                            // The member's level is looked up through the data engine so that the
                            // property list shows just that level's properties.
                            string levelId = _ctx.DataEngine.GetMemberProp(Connection, value.UniqueName, "LEVEL_UNIQUE_NAME");
                            Hierarchy.MemberProperties.LevelPicker.SelectLevel(levelId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected property to look up.
        /// </summary>
        public string Property
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the currently availble properties grom the current hierarchy.
        /// </summary>
        public IEnumerable<MemberPropertiesListViewModel.MemberPropertyViewModel> Properties
        {
            get
            {
                if(Hierarchy == null)
                    return null;
                // Returns null without a hierarchy; otherwise the properties come from the
                // hierarchy's current properties view.
                return Hierarchy.MemberProperties.MemberPropertiesView.Cast<MemberPropertiesListViewModel.MemberPropertyViewModel>();
            }
        }

        private void Init(ConnectionCollection connections, Model.Range destinationAddress, int connectionId, string hierarchy, string property)
        {
            base.Init(connections, destinationAddress, connectionId);
            // SetDimension resets Property to the first available property, so the passed property
            // has to be assigned after it to take effect.
            SetDimension(hierarchy);
            Property = property;
        }

        public void Init(ConnectionCollection connections, Model.Range destinationAddress, int connectionId, string hierarchy, string member, string property)
        {
            Init(connections, destinationAddress, connectionId, hierarchy, property);
            // The member name is normalised against the hierarchy first. When it comes back empty,
            // or TryInitMember fails, the selection stays null, which means all levels are shown.
            member = _ctx.DataEngine.FixMemberName(Connection, member, hierarchy);
            if (!string.IsNullOrEmpty(member))
            {
                Member mem;
                if (_ctx.DataEngine.TryInitMember(Connection, member, out mem))
                {
                    MemberSelection = mem;
                }
            }
        }

        public void Init(ConnectionCollection connections, Model.Range destinationAddress, int connectionId, string hierarchy, Model.Range range, string property)
        {
            Init(connections, destinationAddress, connectionId, hierarchy, property);
            if (range != null)
            {
                // A range selection is applied only when a range was given; otherwise the
                // selection stays cleared.
                MemberSelection = new Model.RangeSelectionItem(range);
            }
        }
        /// <summary>
        /// Initialise appropriately with connection and hierarchy (only)
        /// </summary>
        public void SetDimension(string hier)
        {
            // Hierarchy is nulled before MemberSelection, so clearing the selection does not
            // change the old hierarchy's property display.
            Hierarchy = null;
            MemberSelection = null;
            Property = null;
            if (!string.IsNullOrEmpty(hier))
            {
                var dim = _ctx.DataEngine.InitDimension(Connection, hier);
                Hierarchy = new ViewModels.ReportDefinition.HierarchyViewModel()
                {
                    Connection = Connection,
                    Hierarchy = dim
                };
                // System properties are switched on before the default is read, and the default is
                // the first listed property, or null when the list is empty.
                Hierarchy.MemberProperties.ShowSystemProperties = true;
                Property = Properties.FirstOrDefault()?.Name;
            }
        }

        #region Hierarchy

        public string GeneratePropertyLookup()
        {
            StringBuilder sb = new StringBuilder();
            // Produces text such as =XL3PropertyLookup(3,"<hierarchy>",<member or range>,
            // "<property>"). This needs a hierarchy and a connection to be set, and the member
            // part is rendered by FormulaSerialiser.
            sb.Append("=XL3PropertyLookup(");
            sb.Append(Connection.Id);
            sb.Append(",");
            sb.Append($"\"{Hierarchy.Hierarchy.UniqueName}\"");
            sb.Append(",");
            sb.Append(FormulaSerialiser.GetValueForFormula(_ctx.DataEngine, Connection, MemberSelection, true));
            sb.Append($", \"");
            sb.Append(Property);
            sb.Append("\")");
            return sb.ToString();
        }

        #endregion
    }
}
