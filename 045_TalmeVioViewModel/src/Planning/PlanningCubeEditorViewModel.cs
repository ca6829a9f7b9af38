/*
 * Lets the user pick runs of levels from the connection's hierarchies and type measure names one
 * per line, then turns both into a new Cube definition when the edit is accepted. The level tree
 * uses a controller that keeps each hierarchy's checked levels a run from the top down.
 * AcceptChanges checks the choice and builds dimensions, hierarchies and levels in sorted order.
 * It then puts the measures dimension last and fills each other hierarchy's members by running a
 * query through PivotMemberReaderHandler. Finally it prefixes every dimension's unique name with
 * the cube name. GetCube returns the result only after an accepted edit.
 */
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

using Cube = TalmeVio.Data.PivotDefinition.Cube;
using Dimension = TalmeVio.Data.PivotDefinition.Dimension;
using Hierarchy = TalmeVio.Data.PivotDefinition.Hierarchy;
using Level = TalmeVio.Data.PivotDefinition.Level;
using Member = TalmeVio.Data.PivotDefinition.Member;
using MemberProperty = TalmeVio.Data.PivotDefinition.MemberProperty;

namespace TalmeVio.ViewModel.Planning
{
	public class PlanningCubeEditorViewModel : ViewModelBase
	{
		//---------------------Private constants and fields--------------------

		private const string unPropName = "XL3UN";

		private Connection _conn;
		private LevelPickerViewModel _levels;
		private string _cubeName;
		private string _newMeasuresText;
		/// <summary>
		/// Result of the last successful AcceptChanges; it is null until then and is left unchanged
		/// when a check fails.
		/// </summary>
		private Cube _cube;

		//--------------------Constructor and Initialization------------------- 

		public PlanningCubeEditorViewModel(ApplicationContext ctx, Connection conn)
			: base(ctx)
		{
			_conn = conn;

			var levelsTreeController = new NoMissingLevelsTreeController();
			Levels = new LevelPickerViewModel(conn, levelsTreeController);

			// Default name, later used as the prefix of every dimension unique name when the cube
			// is built.
			CubeName = "Planning";
		}

		/// <summary>
		/// Keeps the checked levels under one parent contiguous from its first child: checking a
		/// level checks every sibling before it, and unchecking one unchecks every sibling after
		/// it. With Year, Quarter, Month, checking Month checks Year and Quarter, and unchecking
		/// Quarter then unchecks Month.
		/// </summary>
		private sealed class NoMissingLevelsTreeController : CheckedThreeStateController
		{
			protected override void Child_ItemPropertyChanged(ListItemWithChildrenViewModelBase parent, object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				switch (e.PropertyName)
				{
					case "IsChecked":
					case "IsCheckedThreeState":
						var node = sender as OlapNodeViewModel;
						if (node != null && node.Type == View.OlapObjectType.Level && !checkingChildren)
						{
						   var nodeX = parent.Children.IndexOf(node);
						   int searchStart, searchEnd;
						   bool check;
						   if (node.IsChecked)
						   {
							   searchStart = 0;
							   searchEnd = nodeX;
							   check = true;
						   }
						   else
						   {
							   searchStart = nodeX + 1;
							   searchEnd = parent.Children.Count;
							   check = false;
						   }
							try
							{
								// Each sibling change raises this handler again; the flag makes
								// those nested calls skip the cascade, so only the node the user
								// touched drives it.
								checkingChildren = true;
								for (int i = searchStart; i < searchEnd; i++)
									parent.Children[i].IsChecked = check;
							}
							finally
							{
								checkingChildren = false;
							}
						}
						break;
				}
				// The base handler runs for every notification, including the nested ones raised
				// by the cascade.
				base.Child_ItemPropertyChanged(parent, sender, e);	
			}
		}

		//--------------------------Public Properties--------------------------

		public LevelPickerViewModel Levels
		{
			set
			{
				if(value != Levels)
				{
					_levels = value;
					OnPropertyChanged("Levels");
				}
			}
			
			get 
			{
				return _levels;
			}
		}
		
		public string CubeName
		{
			set
			{
				if(value != CubeName)
				{
					_cubeName = value;
					OnPropertyChanged("CubeName");
				}
			}
			
			get 
			{
				return _cubeName;
			}
		}

		public string NewMeasuresText
		{
			set
			{
				if (NewMeasuresText != value)
				{
					_newMeasuresText = value;
					OnPropertyChanged("NewMeasuresText");
				}
			}

			get
			{
				return _newMeasuresText;
			}
		}


		//---------------------------Public Methods----------------------------
		public Cube GetCube()
		{
			return _cube;
		}

		public string GetCubeJoinProperty()
		{
			// The property we are to use in Joint Cubes to link to other cubes.
			return unPropName;
		}

		//---------------------Event handler methods----------------------

		private void SelectDimensions(Predicate<string> select)
		{
			SelectDimensions(select, Levels.Nodes);
		}

		/// <summary>
		/// Recurses only through nodes whose children are already loaded and stops at dimension
		/// nodes, setting each one's check state from the predicate applied to its name.
		/// </summary>
		private static void SelectDimensions(Predicate<string> select, IEnumerable<OlapNodeViewModel> nodes)
		{
			foreach(OlapNodeViewModel treeNode in nodes)
			{
				if (treeNode.Type == View.OlapObjectType.Dimension)
				{
					treeNode.IsChecked = select(treeNode.Name);
				}
				else if(treeNode.ChildrenLoaded)
				{
					SelectDimensions(select, treeNode.Children.OfType<OlapNodeViewModel>());
				}
			}
		}


		//--------------------------------EndEdit-------------------------------


		public override void AcceptEdit()
		{
			// base.AcceptEdit runs only when the cube was built; after a failed check the message
			// has already been shown and the edit is not accepted.
			if (AcceptChanges())
			{
				base.AcceptEdit();
			}
		}

		private bool AcceptChanges()
		{
			var levels = Levels.GetSelectedLevels();

			// Sorting by dimension, hierarchy, then numeric level number lets the loop below
			// create each dimension and hierarchy once and add its levels top-down.
			var dims =
				from l in DataEngine.GetLevels(_conn)
				where levels.Contains(l["LEVEL_UNIQUE_NAME"])
				orderby l["DIMENSION_UNIQUE_NAME"], l["HIERARCHY_UNIQUE_NAME"], int.Parse(l["LEVEL_NUMBER"])
				select l;

			// Groups the selected levels by dimension and keeps those whose levels come from two
			// or more distinct hierarchies; any such dimension aborts the build and is listed in
			// the message.
			var multiHierDimsFound =
				from dim in dims.GroupBy(l => l["DIMENSION_UNIQUE_NAME"])
				select new { dim.Key, hiers = new HashSet<string>(from x in dim select x["HIERARCHY_UNIQUE_NAME"]) }
				into d
				where d.hiers.Count > 1
				select d;

			if(multiHierDimsFound.Any())
			{
				FormExtensions.MessageBox(
					"no multi hiers from dim" + Environment.NewLine + Environment.NewLine +
					multiHierDimsFound.Select(d => d.Key).Join(Environment.NewLine)
				);
				return false;
			}

			// Splitting on Environment.NewLine with empty entries removed turns
			// "Sales\r\n\r\nCost" into Sales and Cost on Windows; a line holding only spaces is
			// still kept as a measure.
			var meass = (NewMeasuresText ?? "").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

			if (!meass.Any())
			{
				FormExtensions.MessageBox("no measures");
				return false;
			}

			var newCube = new Cube();

			newCube.Name = CubeName;

			Dimension currentDim = null;
			Hierarchy currentHier = null;

			foreach(var level in dims)
			{
				var dimUN = level["DIMENSION_UNIQUE_NAME"];
				var hierUN = level["HIERARCHY_UNIQUE_NAME"];
				var levelUN = level["LEVEL_UNIQUE_NAME"];

				// A change of unique name between consecutive sorted rows starts a new dimension
				// or hierarchy; the first hierarchy met becomes the dimension's default.
				if(dimUN != currentDim?.UniqueName)
				{
					currentDim = new Dimension
										  {
											  UniqueName = dimUN,
											  Caption = DataEngine.GetDimProp(_conn, dimUN, "DIMENSION_CAPTION"),
											  DefaultHierarchy = hierUN
										  };
					newCube.Dimensions.Add(currentDim);
				}

				if(hierUN != currentHier?.UniqueName)
				{
					currentHier = new Hierarchy
									  {
										  UniqueName = hierUN,
										  Caption = DataEngine.GetHierProp(_conn, hierUN, "HIERARCHY_CAPTION")
									  };
					currentDim.Hierarchies.Add(currentHier);
				}

				var newLevel = new Level
								   {
									   UniqueName = levelUN,
									   Caption = DataEngine.GetLevelProp(_conn, levelUN, "LEVEL_CAPTION")
								   };
				// Every level gets the unPropName text property, matching the attribute each
				// member is given.
				newLevel.MemberProperties.Add(new MemberProperty(unPropName, MemberProperty.Types.Text));

				currentHier.Levels.Add(newLevel);
			}

			// The measures hierarchy is named by a cube property; its dimension and level 0 are
			// looked up so they can be added when the user picked no level of that dimension.
			var measTran = DataEngine.GetCubeProp(_conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			var measDimUN = DataEngine.GetHierProp(_conn, measTran, "DIMENSION_UNIQUE_NAME");
			var measLevel0UN = DataEngine.GetLevelProp(_conn, measTran, 0, "LEVEL_UNIQUE_NAME");

			var measDim = newCube.Dimensions.FirstOrDefault(d => d.UniqueName == measDimUN);

			if(measDim == null)
			{
				measDim = new Dimension
							  {
								  UniqueName = measDimUN,
								  Caption = DataEngine.GetDimProp(_conn, measDimUN, "DIMENSION_CAPTION"),
								  DefaultHierarchy = measTran
							  };

				var newHier = new Hierarchy
								  {
									  UniqueName = measTran,
									  Caption = DataEngine.GetHierProp(_conn, measTran, "HIERARCHY_CAPTION")
								  };
				measDim.Hierarchies.Add(newHier);

				var newLevel = new Level
				{
					UniqueName = measLevel0UN,
					Caption = DataEngine.GetLevelProp(_conn, measLevel0UN, "LEVEL_CAPTION")
				};

				newLevel.MemberProperties.Add(new MemberProperty(unPropName, MemberProperty.Types.Text));

				newHier.Levels.Add(newLevel);
			}

			// Removing and re-adding puts the measures dimension last, whether it was selected or
			// created just above.
			newCube.Dimensions.Remove(measDim);
			newCube.Dimensions.Add(measDim);

			var hiersWillGetFetched = from dim in newCube.Dimensions
									  from hier in dim.Hierarchies
									  select hier;

			// The measures hierarchy is found through the dimension's default hierarchy name and
			// is skipped when filling from the server; its members come from the typed names
			// instead.
			var measHier = measDim.Hierarchies[measDim.DefaultHierarchy];

			foreach (var hier in hiersWillGetFetched.Where(h => h != measHier))
				hier.Members = GetHierarchyMembers(hier);

			measHier.Members = new List<Member>();

			foreach (string measName in meass)
			{
				var fixedUN = DataEngine.FixMemberName(_conn, measName, measTran);
				Member newMember = new Member()
				{
					UniqueName = fixedUN,
					Caption = measName,
					Attributes = new Dictionary<string, object>()
					{
						{ unPropName, fixedUN }
					}
				};
				measHier.Members.Add(newMember);
			}

			// Expects bracketed names, since Substring drops the first and last characters: with
			// cube "Planning", "[Calendar]" becomes "[Planning-Calendar]". This runs after member
			// loading, so the queries above still used the server names.
			foreach (Dimension dim in newCube.Dimensions)
			{
				// make act much more like a real cube... ([Plan1-Calendar])
				dim.UniqueName = "[" + newCube.Name + "-" + dim.UniqueName.Substring(1, dim.UniqueName.Length - 2) + "]";
			}

			_cube = newCube;
			return true;
		}

		/// <summary>
		/// Reads one hierarchy's members from the server as a tree over the selected levels; the
		/// range runs from the first stored level's number to the LEVEL_NUMBER of the last, which
		/// is the deepest because levels were added in ascending order.
		/// </summary>
		private List<Member> GetHierarchyMembers(Hierarchy hier)
		{
			var lastLevel = hier.Levels.First();
			var currentLevel = hier.Levels.Last();

			int arrivalAtCPL = 
				int.Parse(DataEngine.GetLevelProp(_conn, currentLevel.UniqueName, "LEVEL_NUMBER"),
				System.Globalization.CultureInfo.InvariantCulture);

			var report = DataEngine.BuildReport(_conn, true);

			var dim = report.FindDimension(hier.UniqueName);
			// The hierarchy's dimension goes on columns and the rows axis is replaced by the empty
			// MDX set, so the reader gets its members from the column axis alone.
			dim.Move(Axes.Columns);

			var level = DataEngine.InitLevel(_conn, lastLevel.UniqueName);

			var memSelection = new MemberSelection(level)
			{
				SelectionType = MemberSelectionType.Range,
				Offset = new IntVariable(level.Number),
				Offset2 = new IntVariable(arrivalAtCPL)
			};

			dim.MemberSelections.Add(memSelection);

			report.Axes[Axes.Rows].MdxOverride = new StringVariable("{ }");

			var handler = new PivotMemberReaderHandler();

			DataEngine.ExecuteQueryReader(report, handler);

			return handler.Members;
		}

		// This reader copes with a Cube with multiple Hierarchies, or a Dimension with multiple Hierarchies
		private class PivotMemberReaderHandler : Data.Access.QueryReaderHandler
		{
			// Construction
			public PivotMemberReaderHandler()
			{
				// Both options are on for this use; OnBegin reads them to choose how captions are
				// compared.
				MakeUniqueCaptions = true;
				UseTM1Rules = true;
			}

			// Public Members
			internal List<Member> Members { get; private set; }
			public bool MakeUniqueCaptions { get; set; }
			public bool UseTM1Rules { get; set; }

			// Public callbacks
			// OnBegin - reset all data in case we use it again

			public override void OnBegin()
			{
				// All state is rebuilt at the start of each query so the handler can be reused.
				Members = new List<Member>();
				_parents = new List<Member>();
				var cmp = UseTM1Rules ? 
					StringComparer.OrdinalIgnoreCase : 
					StringComparer.Ordinal;
				_captions = MakeUniqueCaptions ? 
					new HashSet<string>(cmp) : null;
				// Under UseTM1Rules captions compare ignoring case and all whitespace, so "New
				// York" and "newyork" count as the same caption.
				_getComparableVaue = s => s;
				if (UseTM1Rules)
					_getComparableVaue =
						s => Regex.Replace(s, @"\s", "");
			}

			static char[] _illegalTM1Chars = new char[] { };

			private string GetCaption(string caption)
			{
				// Return a legal caption under TM1 rules used for legacy reasons
				// need a distinct algorithm for producing MDX unique names 
				// and then fixing tram line gaps later
				// original list ^ _ [ ] : . ' | &
				if(UseTM1Rules && _illegalTM1Chars.Length > 0)
					caption = caption.Split(_illegalTM1Chars, StringSplitOptions.RemoveEmptyEntries).Join(" ");

				// Unique captions - Note we compare on the basis of ordinal, this is appropriate
				// for TM1 as TM1 treats [Jan] and [jan] as the same member
				if (MakeUniqueCaptions)
				{
					// GetNextUniqueOrdinal is asked for a variant of the caption whose comparable
					// form is not yet taken; that form is then recorded so later captions avoid
					// it.
					caption = caption.
						   GetNextUniqueOrdinal(null, x => ! _captions.Contains(_getComparableVaue(x)));
					_captions.Add(_getComparableVaue(caption));
				}

				return caption;
			}

			public override bool ReadAxes { get { return true; } }

			/// <summary>
			/// Builds the member tree from the axis stream, in which each member arrives after its
			/// ancestors; _parents holds the latest member at each level number.
			/// </summary>
			public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, Data.Access.MemberDisplayInfo DisplayInfo, Data.Access.PropertyCollection Properties)
			{
				var newMem = new Member()
				{
					Caption = GetCaption(Caption),
					Attributes = new Dictionary<string, object>()
					{
						{ unPropName, UniqueName }
					}
				};

				// A member becomes a child when a member is held at the level above. Example:
				// after Year(0), Q1(1), Jan(2), Q2 at level 1 attaches to Year, the list is cut
				// back to [Year] and Q2 is pushed.
				if (LevelNumber > 0 && _parents.Count > 0 && LevelNumber - 1 < _parents.Count)
				{
					var parentM = _parents[LevelNumber - 1];
					if (parentM.Children == null)
						parentM.Children = new List<Member>();
					parentM.Children.Add(newMem);

					_parents.RemoveRange(LevelNumber, _parents.Count - LevelNumber);
					_parents.Add(newMem);
				}
				else
				{
					// Otherwise the member becomes a root; a level-0 root also clears the list, so
					// members from earlier branches cannot be taken as parents.
					Members.Add(newMem);
					if (LevelNumber == 0)
						_parents.Clear();
					_parents.Add(newMem);
				}
			}

			private List<Member> _parents;
			private Func<string, string> _getComparableVaue;
			private HashSet<string> _captions;
		}
	}
}
