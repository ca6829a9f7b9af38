/*
 * Shows the OLAP objects of a whole cube as a tree built by a CubeTree builder, limited by lists
 * of included and excluded hierarchies. The display properties write to the shared Options and
 * rebuild the tree only when a value actually changes. Named sets are decided in two stages: the
 * control's own flag switches them on, and when SetOlapContext was given user settings, those
 * settings decide the option that takes effect.
 */
using TalmeVio.Data;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
	public class CubeTreeView : OlapTreeView
	{
		/// <summary>
		/// Kept so that the named-sets option can be worked out again when HierarchiesShowNamedSets
		/// changes after SetOlapContext.
		/// </summary>
		private UserSettings _settings;
		private bool _hierarchiesShowNamedSets;

		public CubeTreeView(string[] includedHierarchies, string[] excludedHierarchies)
		{
			TreeBuilder = new CubeTree(TalmeVio.Resources.TextResources.LangID, includedHierarchies, excludedHierarchies);
		}

		/// <summary>
		/// Passes null for both hierarchy lists to the builder.
		/// </summary>
		public CubeTreeView() : this(null, null)
		{
		}

		public void SetExcludedHierarchies(string[] excludedHierarchies)
		{
			// Unlike the property setters, this does not call UpdateTreeView; the tree itself is
			// not rebuilt here.
			TreeBuilder.SetExcludedHierarchies(excludedHierarchies);
		}

		public void SetIncludedHierarchies(string[] includedHierarchies)
		{
			TreeBuilder.SetIncludedHierarchies(includedHierarchies);
		}

		public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
		{
			TreeBuilder.SetVisibleMeasureGroups(visibleMeasureGroups);
		}

		protected CubeTree TreeBuilder
		{
			get
			{
				return base.TreeBuilder as CubeTree;
			}
			set
			{
				base.TreeBuilder = value;
			}
		}

		public void SetOlapContext(DataEngine dataEngine, Connection connection, UserSettings settings)
		{
			_settings = settings;
			if (settings != null)
			{
				OlapTreeView.UpdateOptionsFromSettings(Options, settings);
				OnOptionsUpdated(Options);
			}

			// Run after the settings are stored, so the option that takes effect reflects the new
			// settings, or just the flag when the settings are null.
			UpdateHierarchiesShowNamedSets();

			TreeBuilder.SetOlapContext(dataEngine, connection);
			UpdateTreeView();
		}

		public override void Clear()
		{
			// Passing null settings here also makes the named-sets option fall back to the
			// control's flag.
			SetOlapContext(null, null, null);
		}

		/// <summary>Whether non-allowable levels should be shown in the tree and how they are shown.</summary>
		[System.ComponentModel.DefaultValue(false)]
		public bool HierarchiesShowLevels
		{
			get
			{
                return Options.HierarchiesShowLevels;
			}
			set
			{
				if (Options.HierarchiesShowLevels != value)
				{
					Options.HierarchiesShowLevels = value;
					UpdateTreeView();
				}
			}
		}

		/// <summary>Should the tree allow members to be selected?</summary>
		[System.ComponentModel.DefaultValue(true)]
		public bool HierarchiesShowMembers
		{
			get
			{
				return Options.HierarchiesShowMembers;
			}
			set
			{
				if (Options.HierarchiesShowMembers != value)
				{
					Options.HierarchiesShowMembers = value;
					UpdateTreeView();
				}
			}
		}

		/// <summary>Should the tree return arrays of the members in the various hierarchies.</summary>
		[System.ComponentModel.DefaultValue(false)]
		public bool HierarchiesShowNamedSets
		{
			get
			{
				return _hierarchiesShowNamedSets;
			}
			set
			{
				if (_hierarchiesShowNamedSets != value)
				{
					_hierarchiesShowNamedSets = value;
					UpdateHierarchiesShowNamedSets();
					UpdateTreeView();
				}
			}
		}

		private void UpdateHierarchiesShowNamedSets()
		{
			// Flag false gives false; flag true with no settings gives true; flag true with
			// settings gives the value of ShowNamedSetsInHierarchyEditor.
			if (_hierarchiesShowNamedSets && _settings != null)
			{
                Options.HierarchiesShowNamedSets = _settings.ShowNamedSetsInHierarchyEditor;
			}
			else
			{
                Options.HierarchiesShowNamedSets = _hierarchiesShowNamedSets;
			}
		}

		/// <summary>Whether levels should be shown in the tree and whether the tree allows for the selection of levels to insert all members of those levels.</summary>
		[System.ComponentModel.DefaultValue(true)]
		public bool LevelsShowMembers
		{
			get
			{
                return Options.LevelsShowMembers;
			}
			set
			{
				if (Options.LevelsShowMembers != value)
				{
					Options.LevelsShowMembers = value;
					UpdateTreeView();
				}
			}
		}
	}
}
