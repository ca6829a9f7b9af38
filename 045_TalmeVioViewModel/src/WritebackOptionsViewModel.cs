/*
 * Presents writeback settings as bindable properties whose values go through the base class's
 * GetValue and SetValue. The constructor chooses which connections to probe. It then builds the
 * allocation-method list from four built-in entries plus any the data engine reports for each
 * connection, and fixes the capability and visibility flags. Paired booleans such as
 * IsOnline/IsOffline and IsAny/IsLowestLevel are views over a single enum, so the enum setters
 * raise notifications for those booleans and for any visibility derived from them.
 */
using TalmeVio.Data.AnalysisServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel;
using static TalmeVio.Model.DatabaseCapabilities;
using WritebackOptions = TalmeVio.Model.WritebackOptions;

namespace TalmeVio.ViewModel
{
    public class WritebackOptionsViewModel : TalmeVio.ViewModel.BaseClasses.ObjectPropertiesBaseViewModel
    {
        public WritebackOptionsViewModel(ApplicationContext ctx, WritebackOptions options, Connection conn, bool hasCellsetContext) : base(ctx, options) 
        {
            Options = options;
			
			// Keys are method identifiers and values are localized display text; the four built-in
			// keys are also the ones IsWeighted tests against.
			AllocationMethods = new Dictionary<string, string>();
			AllocationMethods.Add("USE_EQUAL_ALLOCATION",       Resources.TextResources.GetString("spreadEqualAllocation"));
			AllocationMethods.Add("USE_EQUAL_INCREMENT",        Resources.TextResources.GetString("spreadEqualIncrement"));
			AllocationMethods.Add("USE_WEIGHTED_ALLOCATION",    Resources.TextResources.GetString("spreadWeightedAllocation"));
			AllocationMethods.Add("USE_WEIGHTED_INCREMENT",     Resources.TextResources.GetString("spreadWeightedIncrement"));

			// If a specific connection is passed, only use that connection, otherwise we we want all available connections
			IEnumerable<Connection> connectionsToProbe = (conn == null) ? Workbook.Connections : new[] { conn };

			// Fixed for the lifetime of this object: true if at least one probed connection
			// supports the allocation-method capability, and false for an empty connection set.
			CanUseAllocationMethods = connectionsToProbe.Any(c => DatabaseCapabilities.Enabled(DataEngine, c, Capabilities.WritebackAllocationMethod));

			// Loop through each connection, building up the complete set of available writeback allocation methods
			foreach (var connection in connectionsToProbe)
			{
				// Each connection's methods are fetched using the hasCellsetContext flag, and each
				// identifier also serves as the resource key for its display text.
				var extraAllocationMethods = DataEngine.GetWritebackAllocationMethods(connection, hasCellsetContext);
				// Because the dictionary grows inside the loop, this also drops methods an earlier
				// connection already added; without it Dictionary.Add would throw on the duplicate
				// key.
				extraAllocationMethods.RemoveAll(AllocationMethods.ContainsKey); // Don't re-add server methods which have the same identifiers as our pretty-printed values

				foreach (var method in extraAllocationMethods)
					AllocationMethods.Add(method, Resources.TextResources.GetString(method));
			}

            GridCalculations = new List<ListItemViewModelBase>();

            // True when any probed connection is Analysis Services; like CanUseAllocationMethods,
            // it is never recomputed later.
            WriteToDataMemberInParentChildHierarchiesVisible = connectionsToProbe.Where(c => c.Type.IsAnalysisServices()).Count() > 0;
       }

        public List<ListItemViewModelBase> GridCalculations { get; private set; }

        public WritebackOptions Options { get; private set; }
        public bool AllowWriteback
        {
            get { return GetValue<bool>(); }
            set 
            { 
                SetValue(value); 
                // Switching writeback off therefore also turns member-property writeback off, and
                // switching it on turns it on.
                AllowWritebackMemberProperties = value; 
            }
        }

        public bool AllowWritebackMemberProperties
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool IsOffline
        {
            get {return EntryMode == WritebackEntryMode.OffGrid; }
            // Setting true switches EntryMode to OffGrid. Setting false while offline re-assigns
            // OffGrid, so only true has an effect, as in a radio-button pair with IsOnline.
            set { if (IsOffline != value) EntryMode = WritebackEntryMode.OffGrid; }
        }
        public bool IsOnline
        {
            get {return EntryMode == WritebackEntryMode.OnGrid; }
            set { if (IsOnline != value) EntryMode = WritebackEntryMode.OnGrid; }
        }

        public WritebackEntryMode EntryMode
        {
            get { return GetValue<WritebackEntryMode>(); }
            set 
            {  
                // IsOnline and IsOffline are computed from EntryMode, so they are re-announced
                // only when SetValue returns true.
                if (SetValue(value))
                {
                    OnPropertyChanged("IsOnline");
                    OnPropertyChanged("IsOffline");
                }
            }
        }

        public WritebackAtLevel AtLevel
        {
            get { return GetValue<WritebackAtLevel>(); }
            set 
            { 
                // IsAny, IsLowestLevel and AllocationMethodsVisible all read AtLevel. For example,
                // moving from LowestOnly to Any can make AllocationMethodsVisible true when
                // CanUseAllocationMethods is set.
                if (SetValue(value)) 
                {
                    OnPropertyChanged("IsAny");
                    OnPropertyChanged("IsLowestLevel");
                    OnPropertyChanged("AllocationMethodsVisible");
                }
            }
        }

        public bool HighlightMembers
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool HighlightData
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool FormatOfflineWrites
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public System.Drawing.Color HighlightColour
        {
            get { return GetValue<System.Drawing.Color>(); }
            set { SetValue(value); }
        }

        public System.Drawing.Color ChangedColour
        {
            get { return GetValue<System.Drawing.Color>(); }
            set { SetValue(value); }
        }

        public bool IsAny
        {
            get { return AtLevel == WritebackAtLevel.Any; }
            // As with IsOffline, only assigning true changes AtLevel.
            set { if (IsAny != value) AtLevel = WritebackAtLevel.Any; }
        }
        public bool IsLowestLevel
        {
            get { return AtLevel == WritebackAtLevel.LowestOnly; }
            set { if (IsLowestLevel != value) AtLevel = WritebackAtLevel.LowestOnly; }
        }

        public bool IsWeighted
        {
            // True only for the two weighted built-in keys; any server-supplied method gives
            // false.
            get { return SpreadMethod == "USE_WEIGHTED_INCREMENT" || SpreadMethod == "USE_WEIGHTED_ALLOCATION"; }
        }

        public string SpreadMethod
        {
            get { return GetValue<string>(); }
            // IsWeighted depends on SpreadMethod, so it is re-announced after SetValue returns
            // true.
            set { if (SetValue(value)) OnPropertyChanged("IsWeighted"); }
        }

        public string WeightExpression
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool WriteToDataMemberInParentChildHierarchies
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool WriteToDataMemberInParentChildHierarchiesVisible { get; private set; }

        public Dictionary<string, string> AllocationMethods { get; private set; }
        public bool CanUseAllocationMethods { get; private set; }

        public bool AllocationMethodsVisible
        {
            // CanUseAllocationMethods never changes after construction, so this only changes
            // through AtLevel, whose setter raises the notification.
            get { return CanUseAllocationMethods && IsAny; }
        }

        public bool UseBatches
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool CellMustBeUnlocked
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool WriteOnlyMode
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool DeleteClearsNulls
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool UpdateExistingWrites
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool DeferScan
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
    }
}
