/*
 * Turns grid actions into edits of a Report object model: expand, replace, asymmetric and into/up
 * drills, drill across to another hierarchy, zoom out, keep-all-except, member selection, default
 * settings and member-property rebuilding. Most methods first read metadata from DataEngine over
 * the report's connection, using schema property names such as LEVEL_NUMBER or PARENT_UNIQUE_NAME.
 * They then change Dimensions, their member selections, drills and set functions, and usually
 * return the dimensions they touched. The nested PivotTableController adds rankings, filters,
 * searches and sortings, either directly on axes and dimensions or as one-hierarchy sub-cubes
 * chained through Report.SubCube and NestedSubCube. Leading pivot-table sub-cubes in that chain
 * come before the user sub-cube.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Access;
using Serilog;
using TalmeVio.Model;

namespace TalmeVio.Controller
{

	public class ReportController
	{

		/// <summary>
		/// The payload pairs the moved dimension with the axis it sat on before the move;
		/// DrillAcross raises it twice per swap, once for each hierarchy.
		/// </summary>
		public event EventHandler<EventArgs<(Dimension Dimension, Axes From)>> DimensionMoved;

		protected void OnDimensionMoved(Dimension dim, Axes from)
		{
			DimensionMoved?.Invoke(this, new EventArgs<(Dimension, Axes)>((dim, from)));
		}

		/// <summary>
		/// Resolved from the service provider in the constructor;
		/// SetupDefaultDrillableAttributePaths writes debug messages through it when captions do
		/// not match.
		/// </summary>
		protected ITalmeVioLogger _logger;

		/// <summary>
		/// Only this constructor sets ReportContainer, which GetOuterMembers,
		/// ConvertCompactLowestLevelDrills and the compact-axis check read. A controller built with
		/// the other constructors has a null container: the compact-axis check tests for null, the
		/// others do not.
		/// </summary>
		public ReportController(DataEngine de, IMultidimensionalLayoutObject reportContainer) : this(de, reportContainer.Report)
		{
			ReportContainer = reportContainer;
		}

		public ReportController(DataEngine de, Report rep)
		{
			DataEngine = de;
			Report = rep;
			// The pivot-table controller keeps a back reference and reads DataEngine and Report
			// through this controller, so it always sees the current property values.
			PivotTable = new PivotTableController(this);
			_logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
		}

		/// <summary>
		/// Builds a new report from the connection through the data engine and then runs the Report
		/// constructor on it.
		/// </summary>
		public ReportController(DataEngine de, Connection conn) : this(de, de.BuildReport(conn, false))
		{

		}

		/// <summary>
		/// The engine is asked first to resolve the name and read its HIERARCHY_UNIQUE_NAME. On a
		/// MetadataException, the measures dimension's selections are searched for an item with the
		/// same unique name, and the item is rebuilt from its stored XML, reporting the measures
		/// hierarchy. If nothing matches, the exception is rethrown when throwExceptions is true;
		/// otherwise both outs are null and the result is false.
		/// </summary>
		public bool TryGetSelectionItem(string UniqueName, bool throwExceptions, out SelectionItem item, out string hierarchyUniqueName)
		{
			try
			{
				item = DataEngine.InitMember(Report.Connection, UniqueName);
				hierarchyUniqueName = DataEngine.GetMemberProp(Report.Connection, item.UniqueName, "HIERARCHY_UNIQUE_NAME");
				return true;
			}
			catch (MetadataException ex)
			{
				foreach (MemberSelection ms in Report.MeasuresDimension.MemberSelections)
				{
					if (ms.Item.UniqueName == UniqueName)
					{
						//workaround for selectionitems on the measures dimension that aren't picked up with DataEngine.InitMember(), which uses the AMO API, but can be serialised to and from
						SelectionItem tmpsel;
						// The custom unknown-element reader is in place only inside this using
						// block, which wraps the XML read.
						using (new TalmeVio.Xml.Serialization.UnknownElementReader(TalmeVio.Xml.Serialization.DefaultUnknownElementReader.ReadCustomXml))
						{
							if (SelectionItem.TryReadSelectionItem(ms.Item, ms.Item.Xml, out tmpsel))
							{
								item = tmpsel;
								hierarchyUniqueName = Report.MeasuresHierarchyUniqueName;
								return true;
							}
						}
					}
				}
				if (throwExceptions)
				{
					throw ex;
				}
			}
			// Reached only when the catch found no readable match and throwExceptions is false; a
			// successful path always returns earlier.
			item = null;
			hierarchyUniqueName = null;
			return false;
		}

		/// <summary>
		/// For each cell, this collects the unique names at the same Member index from every outer
		/// dimension of the cell's axis, indices 0 to Dimension-1. Example: a row cell with
		/// Dimension 2 and Member 5 gives [MembersOnRows[0][5], MembersOnRows[1][5]]. A cell at
		/// Dimension 0 gives an empty array. The result holds one array per cell, in the same
		/// order.
		/// </summary>
		public List<string[]> GetOuterMembers(List<GridMemberCell> cells)
		{
			IMultidimensionalLayoutObject repcont = ReportContainer;
			List<string[]> outerMembers = new(cells.Count);
			foreach (GridMemberCell cell in cells)
			{
				List<string> outerMem = new();
				// Any axis other than Columns reads the row layout.
				List<MemberInfoList> axisUns = cell.Axis == Axes.Columns ? repcont.MembersOnColumns : repcont.MembersOnRows;
				for (int dim = 0; dim < cell.Dimension; dim++)
				{
					outerMem.Add(axisUns[dim][cell.Member].UniqueName);
				}
				outerMembers.Add([.. outerMem]);
			}
			return outerMembers;
		}
		public PivotTableController PivotTable { get; protected set; }

		protected IMultidimensionalLayoutObject ReportContainer { get; private set; }
		protected DataEngine DataEngine { get; private set; }
		protected virtual Report Report { get; private set; }

		/// <summary>
		/// Each compact axis is converted in turn, and each pass takes the previous pass's output;
		/// cells on non-compact axes pass through unchanged.
		/// </summary>
		public List<GridMemberCell> ConvertCompactLowestLevelDrills(List<GridMemberCell> cells)
		{
			List<GridMemberCell> outCells = cells;
			foreach (Axes axis in ReportContainer.CompactAxes)
			{
				outCells = ConvertCompactLowestLevelDrills(axis, outCells);
			}
			return outCells;
		}

		/// <summary>
		/// A cell on this axis becomes a cell for the All member of the next inner hierarchy, at
		/// the same Member position, but only under two conditions. The cell must be on its lowest
		/// visible level, and that inner hierarchy must select only its All member, with drills
		/// ignored. All other cells are kept as they are, so the output has the same count and
		/// order as the input.
		/// </summary>
		public List<GridMemberCell> ConvertCompactLowestLevelDrills(Axes axis, List<GridMemberCell> cells)
		{
			List<MemberInfoList> outerAxis = ReportContainer.MembersOnAxis(axis);
			List<GridMemberCell> newCells = new();

			foreach (GridMemberCell cell in cells)
			{
				// Dimension < Count - 1 guarantees that outerAxis[cell.Dimension + 1] exists;
				// cells on the innermost dimension are never converted.
				if (cell.Axis == axis && cell.Dimension < outerAxis.Count - 1)
				{
					if (IsLowestVisibleLevel(cell) && IsAllMemberSelectionOnly(Report.FindDimension(outerAxis[cell.Dimension + 1].UniqueName), true))
					{
						string allmem = DataEngine.GetHierProp(Report.Connection, outerAxis[cell.Dimension + 1].UniqueName, "ALL_MEMBER");
						GridMemberCell UnderCell = new(cell.Axis, cell.Dimension + 1, cell.Member, allmem);
						newCells.Add(UnderCell);
					}
					else
					{
						newCells.Add(cell);
					}
				}
				else
				{
					newCells.Add(cell);
				}
			}
			return newCells;
		}

		/// <summary>
		/// Outer members are computed from the container only in Asymmetric mode, the only mode
		/// that reads them; the other modes get null.
		/// </summary>
		public virtual List<Dimension> DrillMembers(List<GridMemberCell> cells)
		{
			return DrillMembers(cells, Report.DrillMode == DrillModes.Asymmetric ? GetOuterMembers(cells) : null);
		}

		/// <summary>
		/// A DrillMode outside these four cases leaves the result null, so callers can receive null
		/// rather than an empty list.
		/// </summary>
		public List<Dimension> DrillMembers(List<GridMemberCell> cells, List<string[]> outerMembers)
		{
			List<Dimension> changedDimensions = null;
			switch (Report.DrillMode)
			{
				case DrillModes.Expand:
					changedDimensions = DrillAndExpandMembers(cells);
					break;
				case DrillModes.Replace:
					changedDimensions = DrillAndReplaceMembers(cells);
					break;
				case DrillModes.Asymmetric:
					changedDimensions = DrillAndExpandMembersAsymmetric(cells, outerMembers);
					break;
				case DrillModes.Into:
					changedDimensions = DrillIntoMembers(cells, false);
					break;
			}
			return changedDimensions;
		}

		/// <summary>
		/// Drilling up always takes the into/replace path with drillUp set, whatever the report's
		/// DrillMode.
		/// </summary>
		public List<Dimension> DrillMembersUp(List<GridMemberCell> cells)
		{
			return DrillIntoMembers(cells, true);
		}

		/// <summary>
		/// The measures dimension can be drilled only when the provider reports
		/// MEASURES_MULTI_LEVEL support; every other dimension always can.
		/// </summary>
		bool CanDrillMembers(Dimension dim)
		{
			return dim.DimensionType != DimensionTypes.Measures || DataEngine.GetProviderSupportsProp(Report.Connection, "MEASURES_MULTI_LEVEL");
		}

		/// <summary>
		/// For every Member-type cell, a DrilledMember is built from the member's LEVEL_NUMBER and
		/// added to the dimension at the cell's position. When the axis has no dimension at that
		/// index, the drill is attached to the axis itself and nothing is reported as changed.
		/// Other cell types are skipped, and each dimension is listed once.
		/// </summary>
		private List<Dimension> DrillAndExpandMembers(List<GridMemberCell> cells)
		{
			List<Dimension> changedDimensions = new ();
			foreach (GridMemberCell cell in cells)
			{
				if (cell.MemberType == MemberInfo.MemberTypes.Member)
				{
					DrilledMember drMem = new DrilledMember(Convert
						.ToInt32(DataEngine.GetMemberProp(Report.Connection, cell.UniqueName, "LEVEL_NUMBER")),
						cell.UniqueName);
					if (Report.Axes[cell.Axis].Dimensions.Count > cell.Dimension)
					{
						Dimension dim = Report.Axes[cell.Axis].Dimensions[cell.Dimension];
						if (CanDrillMembers(dim))
						{
							dim.DrillMember(drMem);
							if (!changedDimensions.Contains(dim))
							{
								changedDimensions.Add(dim);
							}
						}
					}
					else
					{
						Report.Axes[cell.Axis].DrillMember(drMem);
					}
				}
			}
			return changedDimensions;
		}

		/// <summary>
		/// Works like expand drilling, but each drill also records the cell's outer members, so
		/// only that combination of outer members is expanded. The outerMembers list is indexed in
		/// step with cells.
		/// </summary>
		private List<Dimension> DrillAndExpandMembersAsymmetric(List<GridMemberCell> cells, List<string[]> outerMembers)
		{
			List<Dimension> changedDimensions = new ();
			for (int i = 0; i < cells.Count; i++)
			{
				GridMemberCell cell = cells[i];
				// outerMembers must hold one entry per cell in the same order; the plain
				// DrillMembers overload builds them with GetOuterMembers when the report is in
				// ExpandAsymmetric mode.
				string[] outerMem = outerMembers[i];
				if (cell.MemberType == MemberInfo.MemberTypes.Member)
				{
					DrilledMemberAsymmetric drMem = new DrilledMemberAsymmetric(Convert
						.ToInt32(DataEngine.GetMemberProp(Report.Connection, cell.UniqueName, "LEVEL_NUMBER")),
						cell.UniqueName, outerMem);
					// Axes that do not use dimension selections take the drill on the axis, and no
					// dimension is reported.
					if (Report.Axes[cell.Axis].UsingDimensionSelections)
					{
						Dimension dim = Report.Axes[cell.Axis].Dimensions[cell.Dimension];
						if (CanDrillMembers(dim))
						{
							// On a compact axis with drillable attribute paths, the drill lands on
							// the next hierarchy in the collection, yet the cell's own dimension
							// is still the one listed as changed.
							if (ShouldUseDrillableAttributePath(cell.Axis, dim.UniqueName, drMem.UniqueName))
							{
								DrillAndExpandAttributePathAsymetric(cell.Axis, dim.UniqueName, drMem);
							}
							else
							{
								dim.DrillMember(drMem);
							}							
							if (!changedDimensions.Contains(dim))
							{
								changedDimensions.Add(dim);
							}
						}
					}
					else
					{
						Report.Axes[cell.Axis].DrillMember(drMem);
					}
				}
			}
			return changedDimensions;
		}

		/// <summary>
		/// Replace mode records drilled members in each dimension's DrillAndReplaceMembers
		/// selections. A cell whose member is already recorded is drilled back up to its nearest
		/// visible parent; any other cell is drilled into itself. The chosen member is then added
		/// both as a selection and as a DrilledMember.
		/// </summary>
		private List<Dimension> DrillAndReplaceMembers(List<GridMemberCell> cells)
		{
			List<Dimension> changedDimensions = new ();
			Dictionary<string, HashSet<string>> drilledmems = new ();
			foreach (GridMemberCell cell in cells)
			{
				if (cell.MemberType == MemberInfo.MemberTypes.Member && Report.Axes[cell.Axis].UsingDimensionSelections)
				{
					Dimension drillDim = Report.Axes[cell.Axis].Dimensions[cell.Dimension];

					// The snapshot is taken once per dimension, before ClearDrills and before this
					// call adds anything. Toggling therefore compares against the state before the
					// call, and later cells in the same call do not see earlier cells' additions.
					if (!drilledmems.TryGetValue(drillDim.UniqueName, out HashSet<string> drilledhssun))
					{
						drilledhssun = new HashSet<string>();
						foreach (MemberSelection msi in drillDim.DrillAndReplaceMembers.MemberSelections)
						{
							drilledhssun.Add(msi.Item.UniqueName);
						}
						drilledmems.Add(drillDim.UniqueName, drilledhssun);
						// ClearDrills runs only when a dimension is first met in this call, so
						// drills added for earlier cells of the same dimension survive. It runs
						// before the CanDrillMembers check.
						drillDim.ClearDrills();
					}

					if (CanDrillMembers(drillDim))
					{
						string drillup;
						if (drilledhssun.Contains(cell.UniqueName))
						{
							drillup = GetVisibleDrillParent(drillDim, cell.UniqueName);
						}
						else
						{
							drillup = cell.UniqueName;
						}

						MemberSelection msl = new MemberSelection(DataEngine.InitMember(Report.Connection, drillup), MemberSelectionType.Member, 0);
						DrilledMember drMem = new DrilledMember(Convert
							.ToInt32(DataEngine.GetMemberProp(Report.Connection, drillup, "LEVEL_NUMBER")),
							drillup);
						drillDim.DrillAndReplaceMembers.MemberSelections.Add(msl);
						drillDim.DrillMember(drMem);
						if (!changedDimensions.Contains(drillDim))
						{
							changedDimensions.Add(drillDim);
						}
					}
				}
			}
			return changedDimensions;
		}

		/// <summary>
		/// Adds to DrillAndReplaceMembers a selection that describes what replaces the member.
		/// Drilling up gives the nearest visible parent as DrillUpMember. Drilling down gives the
		/// member itself as Member, Level or LevelWithOffset, depending on its level, its children
		/// and hidden levels. A dimension's drills are cleared when the dimension is first met.
		/// </summary>
		public List<Dimension> DrillIntoMembers(List<GridMemberCell> cells, bool drillUp)
		{
			List<Dimension> changedDimensions = new ();

			foreach (GridMemberCell cell in cells)
			{
				if (cell.MemberType == MemberInfo.MemberTypes.Member)
				{
					Dimension dim = Report.Axes[cell.Axis].Dimensions[cell.Dimension];
					// changedDimensions gains a dimension only after it passes CanDrillMembers, so
					// a dimension that fails that check is cleared again for each of its cells.
					if (!changedDimensions.Contains(dim))
					{
						dim.ClearDrills();
					}
					if (CanDrillMembers(dim))
					{
						// On the attribute-path branch, the member is moved to the next hierarchy
						// through DrillAcross; drillUp is not consulted on this branch.
						if (ShouldUseDrillableAttributePath(cell.Axis, dim.UniqueName, cell.UniqueName))
						{
							DrillIntoAttributePath(cell.Axis, dim.UniqueName, cell.UniqueName);
						}
						else
						{
							MemberSelection msl;
							if (drillUp)
							{
								string upMember = GetVisibleDrillParent(dim, cell.UniqueName);
								msl = new MemberSelection(DataEngine.InitMember(Report.Connection, upMember), MemberSelectionType.DrillUpMember, 0);
							}
							else
							{
								Member member = DataEngine.InitMember(Report.Connection, cell.UniqueName);
								int memLevelNum = int.Parse(DataEngine.GetMemberProps(Report.Connection, member.UniqueName)["LEVEL_NUMBER"]);
								int hierLevelCount = int.Parse(DataEngine.GetHierProp(Report.Connection, dim.UniqueName, "XL3_LEVEL_COUNT"));
								int offset = 0;
								// Example: with XL3_LEVEL_COUNT 4 (levels 0–3), a member on level
								// 3 gives 4 == 4 and a Member selection; a member on level 1 gives
								// a Level selection for its children.
								MemberSelectionType selType = hierLevelCount == memLevelNum + 1 ? MemberSelectionType.Member : MemberSelectionType.Level;
								// A member without children always gets a plain Member selection,
								// whatever its level.
								if (!DataEngine.SchemaStringToBool(DataEngine.GetMemberProp(Report.Connection, member.UniqueName, "XL3_HAS_CHILDREN")))
								{
									selType = MemberSelectionType.Member;
								}
								// Levels below the member are scanned in LEVEL_NUMBER order, and
								// the first one not hidden sets LevelWithOffset. Example: member
								// on level 1, level 2 hidden, level 3 visible gives offset 3. The
								// offset is an index into the sorted array, which equals the level
								// number when levels run 0..n-1 without gaps. If every lower level
								// is hidden, the selection stays Member.
								if (selType == MemberSelectionType.Level && dim.HiddenLevels.Count > 0)
								{
									string[] levelUns = DataEngine.GetHierLevels(Report.Connection, dim.UniqueName).OrderBy(l => int.Parse(l["LEVEL_NUMBER"])).Select(l => l["LEVEL_UNIQUE_NAME"]).ToArray();

									selType = MemberSelectionType.Member;
									for (int i = memLevelNum + 1; i < levelUns.Length; i++)
									{
										if (!dim.HiddenLevels.Contains(levelUns[i]))
										{
											selType = MemberSelectionType.LevelWithOffset;
											offset = i;
											break;
										}
									}
								}
								msl = new MemberSelection(member, selType, offset);
							}
							dim.DrillAndReplaceMembers.MemberSelections.Add(msl);
						}
						if (!changedDimensions.Contains(dim))
						{
							changedDimensions.Add(dim);
						}
					}
				}
			}
			return changedDimensions;
		}

		/// <summary>
		/// Walks upward from the member's parent, skipping members whose level is in HiddenLevels,
		/// and returns the first parent on a visible level. Example: A (level 0) &gt; B (level 1,
		/// hidden) &gt; C gives A for C. Without hidden levels it returns the direct parent. When
		/// there is no parent, or the walk runs out, it returns the member itself.
		/// </summary>
		private string GetVisibleDrillParent(Dimension dim, string uniqueName)
		{
			//Get first visible member going up the tree.
			string upMember = DataEngine.GetMemberProp(Report.Connection, uniqueName, "PARENT_UNIQUE_NAME");
			if (upMember != null && dim.HiddenLevels.Count > 0)
			{
				while (upMember != null)
				{
					Dictionary<string, string> memberProps = DataEngine.GetMemberProps(Report.Connection, upMember);
					if (!dim.HiddenLevels.Contains(memberProps["LEVEL_UNIQUE_NAME"]))
					{
						break;
					}
					upMember = memberProps["PARENT_UNIQUE_NAME"];
				}
			}
			if (string.IsNullOrEmpty(upMember))
			{
				upMember = uniqueName;
			}

			return upMember;
		}

		/// <summary>
		/// The old hierarchy, found from the first member, is cleared and gets exactly the given
		/// members. If the target is a different hierarchy, the two swap places and both moves are
		/// reported. With a level name, the target then selects that level if it is empty;
		/// otherwise every existing selection is turned into LevelWithOffset at that level's
		/// number.
		/// </summary>
		public void DrillAcross(string newHierUn, string newLevelUn, string[] memsToDrillAcross)
		{
			// memsToDrillAcross needs at least one element; its first member alone decides which
			// hierarchy is the source.
			string oldhieruname = DataEngine.GetMemberProp(Report.Connection, memsToDrillAcross[0], "HIERARCHY_UNIQUE_NAME");
			Dimension oldDim = Report.FindDimension(oldhieruname);
			oldDim.Clear();
			foreach (string mem in memsToDrillAcross)
			{
				MemberSelection select = new MemberSelection(DataEngine.InitMember(Report.Connection, mem), MemberSelectionType.Member, 0);
				oldDim.MemberSelections.Add(select);
			}

			Dimension newDim;
			if (oldDim.UniqueName == newHierUn)
			{
				newDim = oldDim;
			}
			else
			{
				newDim = Report.FindDimension(newHierUn);
				Axes oldaxis = oldDim.Dimensions.Axis.ID;
				Axes newaxis = newDim.Dimensions.Axis.ID;
				// Only a target on the Relational axis is cleared before the swap; a target
				// already on another axis keeps its selections until the level step below.
				if (newDim.Dimensions.Axis.ID == Axes.Relational)
				{
					newDim.Clear();
				}

				oldDim.Swap(newDim);
				// Any axis whose enum value is above Rows sends the old hierarchy, after the swap,
				// on to Filters.
				if (oldDim.Dimensions.Axis.ID > Axes.Rows)
				{
					oldDim.Move(Axes.Filters);
				}
				// oldaxis and newaxis were read before Swap, so each event reports the axis that
				// dimension occupied before the call.
				OnDimensionMoved(oldDim, oldaxis);
				OnDimensionMoved(newDim, newaxis);
			}

			if (newLevelUn != null)
			{
				// The target counts as empty when it has no member sets, or a single set with no
				// selections; only then is a fresh level selection added.
				if (newDim.MemberSets.Count == 0 ||
					(newDim.MemberSets.Count == 1 && newDim.MemberSets[0].MemberSelections.Count == 0))
				{
					Level newlev = DataEngine.InitLevel(Report.Connection, newLevelUn);
					newDim.MemberSelections.Add(new MemberSelection(newlev, MemberSelectionType.Member, 0));
				}
				else
				{
					// Example: a level with LEVEL_NUMBER 2 makes every selection in every member
					// set LevelWithOffset with offset 2.
					int levelNum = Convert.ToInt32(DataEngine.GetLevelProp(Report.Connection, newLevelUn, "LEVEL_NUMBER"));
					foreach (MemberSet ms in newDim.MemberSets)
					{
						foreach (MemberSelection mem in ms.MemberSelections)
						{
							mem.SelectionType = MemberSelectionType.LevelWithOffset;
							mem.Offset = new IntVariable(levelNum);
						}
					}
				}
			}
		}

		/// <summary>
		/// The instance overloads pass this controller's engine and report to the static checks.
		/// </summary>
		protected bool ValidateDrills(List<GridMemberCell> cells)
		{
			return ValidateDrills(DataEngine, Report, cells);
		}

		protected bool ValidateDrills(Dimension dim, DrilledMemberCollection drilledMembers)
		{
			return ValidateDrills(DataEngine, Report, dim, drilledMembers);
		}

		/// <summary>
		/// Groups cell names by dimension. Cells whose index is beyond the axis' dimension count
		/// are skipped, and a null report fails the check.
		/// </summary>
		internal static bool ValidateDrills(DataEngine de, Report rep, List<GridMemberCell> cells)
		{
			if (rep is null)
			{
				return false;
			}

			Dictionary<Dimension, List<string>> checkLevelDims = new ();
			foreach (GridMemberCell cell in cells)
			{
				if (rep.Axes[cell.Axis].Dimensions.Count > cell.Dimension)
				{
					Dimension dim = rep.Axes[cell.Axis].Dimensions[cell.Dimension];
					if (!checkLevelDims.ContainsKey(dim))
					{
						checkLevelDims.Add(dim, new List<string>());
					}
					checkLevelDims[dim].Add(cell.UniqueName);
				}
			}
			return ValidateDrills(de, rep, checkLevelDims);
		}

		/// <summary>
		/// Checks the drilled members' names against the one dimension's limit.
		/// </summary>
		internal static bool ValidateDrills(DataEngine de, Report rep, Dimension dim, DrilledMemberCollection drilledMembers)
		{
			Dictionary<Dimension, List<string>> checkLevelDims = new ();
			List<string> uns = new ();
			checkLevelDims.Add(dim, uns);
			foreach (DrilledMember drillMem in drilledMembers)
			{
				uns.Add(drillMem.UniqueName);
			}
			return ValidateDrills(de, rep, checkLevelDims);
		}

		/// <summary>
		/// Fails as soon as any member's LEVEL_NUMBER reaches the dimension's DrillLevelLimit; a
		/// limit of -1 disables the check. Example: with limit 2, a member on level 2 fails and a
		/// member on level 1 passes. Empty input passes.
		/// </summary>
		private static bool ValidateDrills(DataEngine de, Report rep, Dictionary<Dimension, List<string>> checkLevelDims)
		{
			foreach (KeyValuePair<Dimension, List<string>> dimCheck in checkLevelDims)
			{
				if (dimCheck.Key.DrillLevelLimit != -1)
				{
					foreach (string un in dimCheck.Value)
					{
						int levelNum = int.Parse(de.GetMemberProp(rep.Connection, un, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
						if (levelNum >= dimCheck.Key.DrillLevelLimit)
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		public void InitReportDefaults()
		{
			InitReportDefaults(Report);
		}

		/// <summary>
		/// Applies report-wide defaults and ignores a null report. The engine comes from the
		/// service provider, so this static form works without a controller.
		/// </summary>
		public static void InitReportDefaults(Report report)
		{
			if (report is null)
			{
				return;
			}

			DataEngine de = ServiceProvider.Current.GetInstance<DataEngine>();

			report.WhereClauseStyle = WhereClauseStyles.Sets;
			report.WhereClauseUseExisting = false;
			report.Axes[Axes.Columns].NonEmpty = true;
			report.Axes[Axes.Rows].NonEmpty = true;
			report.Axes[Axes.Columns].NonEmpty = true;
			report.Axes[Axes.X].NonEmpty = true;
			report.Axes[Axes.Y].NonEmpty = true;
			report.Axes[Axes.Z].NonEmpty = true;

			// Hierarchies on Filters move to Relational unless the connection is Mondrian and the
			// cube's CUBE_TYPE is VIRTUAL CUBE.
			if (!(report.Connection.Type == ConnectionType.Mondrian && de.GetCubeProp(report.Connection, "CUBE_TYPE") == "VIRTUAL CUBE"))
			{
				//Move any hierarchy on the slicer to relational
				var slicerAxis = report.Axes[Axes.Filters];
				// Each pass takes index 0, so the loop ends only because Move takes the dimension
				// off the Filters axis.
				while (slicerAxis.Dimensions.Count > 0)
				{
					slicerAxis.Dimensions[0].Move(Axes.Relational);
				}
			}

			// Providers without GENERATE support get Cross set combination on every axis.
			if (!de.GetProviderSupportsProp(report.Connection, "GENERATE"))
			{
				foreach (Axis a in report.Axes)
				{
					a.SetCombinationMode = AxisSetCombinationModes.Cross;
				}
			}

			// allDimensions is a lazy query, enumerated only in the second loop, after calculated
			// members have been excluded on every axis.
			if (report.Connection.Type == ConnectionType.Olap4j)
			{
				var allDimensions = report.Axes.SelectMany(a => a.Dimensions);
				foreach (Axis a in report.Axes)
				{
					a.ExcludeCalcMembers = true;
				}

				foreach (var dimension in allDimensions)
				{
					dimension.AggregateFunction = AggregateTypes.Sum;
				}
			}
			else if (report.Connection.Type.IsLordanor())
			{
				report.MemberMergingMode = MemberMergingModes.AncestorAttributes;
			}
		}

		public Dictionary<Dimension, List<string>> GroupSelectedMembers(List<GridMemberCell> cells)
		{
			return GroupSelectedMembers(Report, cells);
		}

		/// <summary>
		/// A new list starts whenever the axis or the dimension index differs from the previous
		/// cell's; the initial lastDim of -1 forces one for the first cell. Cells must therefore
		/// arrive grouped. If a dimension comes back after another one, Dictionary.Add throws for
		/// the duplicate key.
		/// </summary>
		public static Dictionary<Dimension, List<string>> GroupSelectedMembers(Report rep, List<GridMemberCell> cells)
		{
			Dictionary<Dimension, List<string>> checkLevelDims = new Dictionary<Dimension, List<string>>();
			Axes lastAxis = Axes.Columns;
			int lastDim = -1;
			List<string> selList = null;
			foreach (GridMemberCell cell in cells)
			{
				Dimension dim = rep.Axes[cell.Axis].Dimensions[cell.Dimension];
				if (cell.Axis != lastAxis || cell.Dimension != lastDim)
				{
					selList = new List<string>();
					checkLevelDims.Add(rep.Axes[cell.Axis].Dimensions[cell.Dimension], selList);
				}
				selList.Add(cell.UniqueName);
				lastAxis = cell.Axis;
				lastDim = cell.Dimension;
			}

			return checkLevelDims;
		}

		public void KeepAllExcept(Dimension dim, List<MemberInfo> membersPresent, List<string> membersToExclude)
		{
			KeepAllExcept(DataEngine, Report.Connection, dim, membersPresent, membersToExclude);
		}

		/// <summary>
		/// Rebuilds the dimension's selection as the selectable members present, minus the excluded
		/// names, each as a Member selection in first-seen order; drills and set functions are
		/// cleared. Micro chart selections are saved first. When a name cannot be resolved, a saved
		/// micro chart with that name is reused; if there is none, the exception propagates.
		/// </summary>
		public static void KeepAllExcept(DataEngine de, Connection conn, Dimension dim, List<MemberInfo> membersPresent, List<string> membersToExclude)
		{
			MemberSelection[] msis = dim.MemberSelections.Where(msi => msi.IsMicroChart).ToArray();

			dim.MemberSelections.Clear();
			dim.ClearDrills();
			dim.SetFunctions.Clear();

			// ensure there are no duplicated unique names since they'll cause an error in mondrian
			IEnumerable<string> memUns = membersPresent.Where(meminfo => meminfo.IsSelectableMember && !membersToExclude.Contains(meminfo.UniqueName)).Select(meminfo => meminfo.UniqueName);
			// Keeps only the first occurrence of each name, so the order of membersPresent is
			// preserved.
			List<string> memUnsNoDupes = new List<string>();
			foreach (string memUnInner in memUns)
			{
				if (!memUnsNoDupes.Contains(memUnInner))
				{
					memUnsNoDupes.Add(memUnInner);
				}
			}

			foreach (string un in memUnsNoDupes)
			{
				try
				{
					MemberSelection msl = new MemberSelection(de.InitMember(conn, un), MemberSelectionType.Member, 0);
					dim.MemberSelections.Add(msl);
				}
				catch (MetadataException)
				{
					MemberSelection found = msis.FirstOrDefault(msi => msi.Item.UniqueName == un);
					if (found is null)
					{
						throw;
					}
					else
					{
						dim.MemberSelections.Add(found);
					}
				}
			}
		}

		protected internal void SelectMembersImpl(Dimension NewDimension)
		{
			SelectMembersImpl(Report, NewDimension);
		}

		/// <summary>
		/// Replaces the existing dimension with the same unique name at the same index of its
		/// collection, so the new one keeps the old axis and position. A dimension with that name
		/// must exist in the report.
		/// </summary>
		internal static void SelectMembersImpl(Report rep, Dimension NewDimension)
		{
			// Find old Dimension in old Axis
			Dimension oldDimension = rep.FindDimension(NewDimension.UniqueName);
			var oldDimensionDimensionCollection = oldDimension.Dimensions;
			int ord = oldDimensionDimensionCollection.IndexOf(oldDimension);
			oldDimensionDimensionCollection.RemoveAt(ord);
			oldDimensionDimensionCollection.Insert(ord, NewDimension);
		}


		/// <summary>
		/// Existing selections are dropped. Names the engine rejects with MetadataException are
		/// skipped, so an input with only unknown names leaves the dimension with no selections.
		/// </summary>
		protected internal void SelectMembersImpl(Dimension Dimension, IEnumerable<string> MemberNames, MemberSelectionType SelectionType)
		{
			Dimension.MemberSelections.Clear();
			foreach (string memberUN in MemberNames)
			{
				Member sel;
				try
				{
					sel = DataEngine.InitMember(Report.Connection, memberUN);
				}
				catch (MetadataException)
				{
					sel = null; //Workaround for MSOLAP SAP BW Cubes
				}
				if (sel is not null)
				{
					MemberSelection ms = new MemberSelection(sel, SelectionType, 0);
					Dimension.MemberSelections.Add(ms);
				}
			}
		}

		/// <summary>
		/// Runs the per-hierarchy rebuild for every dimension on every axis of the report.
		/// </summary>
		public static void UpdateSelectedMemberProperties(DataEngine dataEngine, Report report, bool groupByName)
		{
			IEnumerable<Dimension> newdims = report.Axes.SelectMany((axis) => axis.Dimensions);
			foreach (Dimension hierarchy in newdims)
			{
				UpdateSelectedMemberProperties(dataEngine, report.Connection, hierarchy, groupByName);
			}

		}

		/// <summary>
		/// A property whose LevelUniqueName equals the hierarchy's unique name applies to all
		/// levels. In groupByName or parent-child mode, level-specific properties collapse into one
		/// all-levels property per name. Otherwise each all-levels property is expanded into one
		/// entry per level that offers a property of that name. Example: "Color" offered on levels
		/// L1 and L2 becomes two level properties. A hierarchy without properties is left
		/// untouched.
		/// </summary>
		public static void UpdateSelectedMemberProperties(DataEngine dataEngine, Connection connection, Dimension hierarchy, bool groupByName)
		{
			if (!hierarchy.MemberProperties.Any())
			{
				return;
			}

			List<MemberProperty> rebuiltMemberProperties = new();
			List<Dictionary<string, string>> availableMemberProperties = null;
			foreach (MemberProperty selectedProp in hierarchy.MemberProperties)
			{
				if (groupByName || hierarchy.IsParentChild)
				{
					if (selectedProp.LevelUniqueName != hierarchy.UniqueName) //If its not for all levels
					{
						if (!rebuiltMemberProperties.Any(mp => mp.Name == selectedProp.Name)) //Add all-levels props only once
						{
							rebuiltMemberProperties.Add(new MemberProperty(hierarchy.UniqueName, selectedProp.Name));
						}
					}
					else
					{
						rebuiltMemberProperties.Add(selectedProp); //All levels - just copy it
					}
				}
				else
				{
					//Does the property exist anywhere other than on the default level?
					bool foundOnLevel = false;
					if (selectedProp.LevelUniqueName == hierarchy.UniqueName) //Previously it was for all levels
					{
						// The engine's property list is fetched at most once per hierarchy, and
						// only when an all-levels property needs expanding.
						if (availableMemberProperties is null)
						{
							availableMemberProperties = dataEngine.GetMemberPropertiesByHierarchy(connection, hierarchy.UniqueName, false, false);
						}
						foreach (Dictionary<string, string> memProp in availableMemberProperties) //It isn't - we need to find the right levels
						{
							if (memProp["PROPERTY_NAME"] == selectedProp.Name)
							{
								rebuiltMemberProperties.Add(new MemberProperty(memProp["LEVEL_UNIQUE_NAME"], selectedProp.Name));
								foundOnLevel = true;
							}
						}
					}
					if (!foundOnLevel) //if found on level then we've already added it, if not then just add it
					{
						rebuiltMemberProperties.Add(selectedProp);
					}
				}
			}
			// The collection is cleared and refilled in place, so callers holding it see the
			// rebuilt list.
			hierarchy.MemberProperties.Clear();
			hierarchy.MemberProperties.AddRange(rebuiltMemberProperties);
		}

		/// <summary>
		/// Each SetupDefaults overload returns the same object it receives, after setting its
		/// defaults; some overloads set nothing.
		/// </summary>
		public static Ranking SetupDefaults(Ranking setfunc)
		{
			setfunc.ExcludeNulls = true;
			return setfunc;
		}

		public static Filter SetupDefaults(Filter setfunc)
		{
			setfunc.FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.GreaterThan);
			setfunc.AllowNullComparison = true;
			return setfunc;
		}

		public static Sorting SetupDefaults(Sorting setfunc)
		{
			return setfunc;
		}

		public static Search SetupDefaults(Search setfunc)
		{
			setfunc.SearchStringType = SearchStringTypes.Contains;
			return setfunc;
		}

		public static SubsetGrouping SetupDefaults(SubsetGrouping setfunc)
		{
			// The caption of the aggregate member comes from the "Others" text resource.
			setfunc.AggregateMemberCaption = TalmeVio.Resources.TextResources.GetString("Others");
			return setfunc;
		}

		public static Subset SetupDefaults(Subset subset)
		{
			return subset;
		}

		public static NonEmpty SetupDefaults(NonEmpty nefunc)
		{
			return nefunc;
		}

		public static Exists SetupDefaults(Exists exfunc)
		{
			return exfunc;
		}

		public static AggregateSetMember SetupDefaults(AggregateSetMember agg)
		{
			agg.Type = AggregateTypes.CountDistinct;
			return agg;
		}

		public static Distinct SetupDefaults(Distinct dictinctfunc)
		{
			return dictinctfunc;
		}

		/// <summary>
		/// Uses the dimension that owns the item's member selection.
		/// </summary>
		public void UpdateDuplicatedItem(SelectionItem item)
		{
			UpdateDuplicatedItem(item, item.MemberSelection.MemberSelections.Dimension);
		}

		public void UpdateDuplicatedItem(SelectionItem item, Dimension dim)
		{
			if (item is MicroChartMember)
			{
				item.UniqueName = DataEngine.FixMemberName(Report.Connection,
					Guid.NewGuid().ToString(), dim.UniqueName);
			}
		}

		/// <summary>
		/// Collects micro charts from every dimension on the axis and tests each by its displayed
		/// label.
		/// </summary>
		public IEnumerable<MicroChartMember> FindMicroChartMembers(Axes axis, Predicate<string> predicate)
		{
			return Report.Axes[axis].Dimensions.SelectMany(dim => FindMicroChartMembers(dim.UniqueName, predicate), (dim, mcm) => mcm);
		}

		public IEnumerable<MicroChartMember> FindMicroChartMembers(string hier, Predicate<string> predicate)
		{
			return
				Report.FindDimension(hier).MemberSets.SelectMany(set => set.MemberSelections, (set, sel) => sel.Item)
					.OfType<MicroChartMember>().Where(sel => predicate(GetMicrochartLabel(sel)));
		}

		/// <summary>
		/// Searches every set of every dimension on every axis and returns the first micro chart
		/// with that unique name, or null.
		/// </summary>
		public MicroChartMember FindMicroChartMember(string uniqueName)
		{
			return Report.Axes
				.SelectMany(ax => ax.Dimensions)
				.SelectMany(dim => dim.MemberSets)
				.SelectMany(set => set.MemberSelections)
				.Select(sel => sel.Item)
				.OfType<MicroChartMember>()
				.FirstOrDefault(sel => sel.UniqueName == uniqueName);
		}

		/// <summary>
		/// The chart type picks an index into Parameters. Types not listed keep int.MaxValue, which
		/// is never below Count, so they fall back to Caption. An empty parameter, or an index
		/// beyond the list, also gives Caption.
		/// </summary>
		public static string GetMicrochartLabel(MicroChartMember chartmember)
		{
			int i = int.MaxValue;

			switch ((MicroChartTypes)chartmember.ChartType)
			{
				case MicroChartTypes.Histogram:
				case MicroChartTypes.DiamondStackedBar:
				case MicroChartTypes.DiamondClusteredBar:
					i = 19;
					break;

				case MicroChartTypes.Bar:
				case MicroChartTypes.Waterfall:
					i = 13;
					break;

				case MicroChartTypes.Panel:
					i = 3;
					break;

				case MicroChartTypes.SparkLine:
					i = 22;
					break;

				case MicroChartTypes.Traffic:
					i = 20;
					break;

				case MicroChartTypes.StackedBar:
				case MicroChartTypes.StackedWaterfall:
					i = 11;
					break;
			}

			if (i < chartmember.Parameters.Count)
			{
				string s = chartmember.Parameters[i];
				if (string.IsNullOrEmpty(s))
				{
					return chartmember.Caption;
				}
				else if (s[0] == '"')
				{
					if (s.Length > 2)
						return s.Substring(1, s.Length - 2);
					else
						return chartmember.Caption;
				}
				return s;
			}
			else
			{
				return chartmember.Caption;
			}
		}

		/// <summary>
		/// Skips the leading sub-cubes that match SubCubeIsFromPivotTable and returns the first one
		/// that does not, or null when the chain ends first.
		/// </summary>
		public SubCube GetUserSubCube()
		{
			SubCube sc = Report.SubCube;
			while (sc is not null && PivotTable.SubCubeIsFromPivotTable(sc))
			{
				sc = sc.NestedSubCube;
			}
			return sc;
		}

		/// <summary>
		/// With no chain, the sub-cube becomes the root. Otherwise it is appended at the end of the
		/// chain, but the call throws when the last sub-cube is already the user sub-cube.
		/// </summary>
		public void AddUserSubCube(SubCube sc)
		{
			if (Report.SubCube is null)
			{
				Report.SubCube = sc;
				return;
			}
			SubCube lastsc = Report.SubCube;
			while (lastsc.NestedSubCube is not null)
			{
				lastsc = lastsc.NestedSubCube;
			}
			if (ReferenceEquals(lastsc, GetUserSubCube()))
			{
				throw new InvalidOperationException("Can not add a second user SubCube to a Report");
			}
			lastsc.NestedSubCube = sc;
		}

		/// <summary>
		/// Sub-cube methods build a fresh one-hierarchy Dimension that selects a level and attach
		/// one set function with QueryStyle Filter. They remove any sub-cube already on that level,
		/// then insert the new one: rankings at the root, filters and searches after the leading
		/// pivot-table sub-cubes. The Has and Remove methods recognise that same shape.
		/// </summary>
		public class PivotTableController
		{
			#region Private Fields

			private readonly ReportController _repCtrl;

			#endregion Private Fields

			#region Internal Constructors

			internal PivotTableController(ReportController repCtrl)
			{
				_repCtrl = repCtrl;
			}

			#endregion Internal Constructors

			#region Properties

			protected DataEngine DataEngine => _repCtrl.DataEngine;

			protected Report Report => _repCtrl.Report;

			#endregion Properties

			#region Public Methods

			/// <summary>
			/// The member's LEVEL_UNIQUE_NAME picks the level that gets ranked; a member without
			/// one yields null and changes nothing.
			/// </summary>
			public Ranking AddRankingForMember(string memberUniqueName, SelectionItem measure, IVariable<int> count,
				IVariable<bool> isTop, Ranking.RankByTypes rankType)
			{
				string levelUn = GetLevelForSet(memberUniqueName);
				if (levelUn == null)
				{
					return null;
				}
				return AddRankingForLevelChildren(levelUn, measure, count, isTop, rankType);
			}


			private Ranking AddRankingForLevelChildren(string levelUniqueName, SelectionItem measure, IVariable<int> count,
				IVariable<bool> isTop, Ranking.RankByTypes rankType)
			{
				CreateSetObjects(levelUniqueName, measure, out Dimension dim, out Dimension dimmeas);

				//Selection item for this dimension is the level
				dim.MemberSelections.First().SelectionType = MemberSelectionType.DescendantsAt;

				Ranking rank = new()
				{
					QueryStyle = QueryStyles.Filter,
					RankBy = rankType,
					Count = count,
					IsTop = isTop
				};
				// The measure dimension is the slice the ranking orders by.
				rank.Slice.Add(dimmeas);
				dim.SetFunctions.Add(rank);

				//cleanup
				RemoveLevelSubCube(levelUniqueName);
				// Rankings go to the root of the chain, ahead of every other sub-cube, while
				// filters and searches go after the leading pivot-table sub-cubes.
				AddSubCubeAtTop(dim);
				return rank;
			}

			public Filter AddFilterForMember(string memberUniqueName, string measureUniqueName, ComparisonOperators filtop, double value,
				double? value2)
			{
				string levelUn = GetLevelForSet(memberUniqueName);
				if (levelUn is null)
				{
					return null;
				}
				return AddFilterForLevel(levelUn, measureUniqueName, filtop, value, value2);
			}

			public Filter AddFilterForMember(string memberUniqueName, SelectionItem measure, IVariable<ComparisonOperators> filtop, IVariable<double> value,
				IVariable<double> value2)
			{
				string levelUn = GetLevelForSet(memberUniqueName);
				if (levelUn is null)
				{
					return null;
				}
				return AddFilterForLevel(levelUn, measure, filtop, value, value2);
			}

			/// <summary>
			/// Plain values are wrapped in variables; a null value2 stays null, so the filter has
			/// no second value.
			/// </summary>
			public Filter AddFilterForLevel(string levelUniqueName, string measureUniqueName, ComparisonOperators filtop,
				double value, double? value2)
			{
				Member meas = DataEngine.InitMember(Report.Connection, measureUniqueName);
				DoubleVariable dval = new(value);
				DoubleVariable dval2 = value2 != null ? new DoubleVariable(value2.Value) : null;
				ComparisonOperatorVariable cop = new(filtop);
				return AddFilterForLevel(levelUniqueName, meas, cop, dval, dval2);
			}

			public Filter AddFilterForLevel(string levelUniqueName, SelectionItem measure, IVariable<ComparisonOperators> filtop,
				IVariable<double> value, IVariable<double> value2)
			{
				CreateSetObjects(levelUniqueName, measure, out Dimension dim, out Dimension dimmeas);
				Filter filter = new()
				{
					QueryStyle = QueryStyles.Filter,
					FilterOperation = filtop,
					Value = value,
					Value2 = value2
				};
				// The measure dimension is the filter's left operand, compared with value (and
				// value2 when given) by filtop.
				filter.LeftDimensions.Add(dimmeas);

				dim.SetFunctions.Add(filter);
				RemoveLevelSubCube(levelUniqueName);
				// Inserted after the last leading pivot-table sub-cube, so rankings added earlier
				// stay ahead of it.
				AddSubCubeAtBottom(dim);
				return filter;
			}

			public Search AddSearchForMember(string memberUniqueName, string text, string property, SearchStringTypes searchType,
				CaseSensitivities caseSens)
			{
				string levelUn = GetLevelForSet(memberUniqueName);
				if (levelUn == null)
				{
					return null;
				}
				return AddSearchForLevel(levelUn, text, property, searchType, caseSens);
			}

			public Search AddSearchForMember(string memberUniqueName, IVariable<string> text, string property, SearchStringTypes searchType,
				CaseSensitivities caseSens)
			{
				string levelUn = GetLevelForSet(memberUniqueName);
				if (levelUn is null)
				{
					return null;
				}
				return AddSearchForLevel(levelUn, text, property, searchType, caseSens);
			}

			public Search AddSearchForLevel(string levelUniqueName, string text, string property, SearchStringTypes searchType,
				CaseSensitivities caseSens)
			{
				StringVariable texts = new(text);
				return AddSearchForLevel(levelUniqueName, texts, property, searchType, caseSens);
			}

			public Search AddSearchForLevel(string levelUniqueName, IVariable<string> text, string property, SearchStringTypes searchType,
				CaseSensitivities caseSens)
			{
				// A search needs no measure, so the measure dimension is not built.
				CreateSetObjects(levelUniqueName, null, out Dimension dim, out _);
				Search search = new()
				{
					QueryStyle = QueryStyles.Filter,
					Text = text,
					Property = property,
					SearchStringType = searchType,
					CaseSensitivity = caseSens,
					AddCalculatedMembers = false
				};
				dim.SetFunctions.Add(search);
				RemoveLevelSubCube(levelUniqueName);
				AddSubCubeAtBottom(dim);
				return search;
			}

			#region Client set functions

			// Client set functions work on the sets the report's own axes return (ranking, filtering and sorting what
			// the grid shows) rather than narrowing the cube through a sub-cube.

			public Ranking AddClientRanking(IEnumerable<SelectionItem> sliceItems, IVariable<bool> isTop, IVariable<int> count)
			{
				Ranking rank = new() { IsTop = isTop, Count = count };
				foreach (SelectionItem item in sliceItems)
				{
					rank.Slice.Add(CreateSliceDimension(Report.MeasuresHierarchyUniqueName, item));
				}
				Report.Axes[Axes.Rows].SetFunctions.Add(rank);
				return rank;
			}

			/// <summary>
			/// Each tuple gives a hierarchy (Item1) and a member (Item2), which AddSlice resolves
			/// into one slice dimension.
			/// </summary>
			public Ranking AddClientRanking(IEnumerable<Tuple<string, string>> slice, IVariable<bool> isTop, IVariable<int> count, Ranking.RankByTypes rankBy)
			{
				Ranking rank = new() { IsTop = isTop, Count = count, RankBy = rankBy };
				AddSlice(rank.Slice, slice);
				Report.Axes[Axes.Rows].SetFunctions.Add(rank);
				return rank;
			}

			/// <summary>
			/// The ranking goes onto the member's own hierarchy; a hierarchy that is not in the
			/// report yields null.
			/// </summary>
			public Ranking AddClientRankingForMember(string memberUniqueName, IEnumerable<Tuple<string, string>> slice, IVariable<bool> isTop, IVariable<int> count,
				Ranking.RankByTypes rankBy)
			{
				Dimension dim = FindDimensionForMember(memberUniqueName);
				if (dim is null)
				{
					return null;
				}
				Ranking rank = new() { IsTop = isTop, Count = count, RankBy = rankBy };
				AddSlice(rank.Slice, slice);
				dim.SetFunctions.Add(rank);
				return rank;
			}

			public Filter AddClientFilter(IEnumerable<Tuple<string, string>> slice, IVariable<ComparisonOperators> filtop, IVariable<double> value, IVariable<double> value2)
			{
				Filter filter = new() { FilterOperation = filtop, Value = value, Value2 = value2 };
				AddSlice(filter.LeftDimensions, slice);
				Report.Axes[Axes.Rows].SetFunctions.Add(filter);
				return filter;
			}

			public Filter AddClientFilterForMember(string memberUniqueName, IEnumerable<Tuple<string, string>> slice, IVariable<ComparisonOperators> filtop,
				IVariable<double> value, IVariable<double> value2)
			{
				Dimension dim = FindDimensionForMember(memberUniqueName);
				if (dim is null)
				{
					return null;
				}
				Filter filter = new() { FilterOperation = filtop, Value = value, Value2 = value2 };
				AddSlice(filter.LeftDimensions, slice);
				dim.SetFunctions.Add(filter);
				return filter;
			}

			/// <summary>Sorts the rows by the values of the given column tuple.</summary>
			public Sorting AddSorting(IEnumerable<Tuple<string, string>> slice, SortingDirection dir)
			{
				// The Rows axis keeps at most one sorting here: any earlier Sorting is removed
				// before the new one is added.
				var setFunctions = Report.Axes[Axes.Rows].SetFunctions;
				setFunctions.RemoveAll(f => f is Sorting);
				Sorting sort = new() { Type = SortingType.Value, Direction = new SortingDirectionVariable(dir) };
				AddSlice(sort.Slice, slice);
				setFunctions.Add(sort);
				return sort;
			}

			/// <summary>Sorts the members of the member's hierarchy by caption.</summary>
			public Sorting AddLevelSortingForMember(string memberUniqueName, SortingDirection dir)
			{
				// Caption sorting keeps the hierarchy's parent-child order (PreserveHierarchy) and
				// needs no slice.
				return AddLevelSorting(memberUniqueName, new Sorting { Type = SortingType.Caption, Direction = new SortingDirectionVariable(dir), PreserveHierarchy = true });
			}

			/// <summary>Sorts the members of the member's hierarchy by the values of the given column tuple.</summary>
			public Sorting AddLevelSortingForMember(string memberUniqueName, IEnumerable<Tuple<string, string>> slice, SortingDirection dir)
			{
				Sorting sort = new() { Type = SortingType.Value, Direction = new SortingDirectionVariable(dir), PreserveHierarchy = true };
				AddSlice(sort.Slice, slice);
				return AddLevelSorting(memberUniqueName, sort);
			}

			public void RemoveLevelSortingForMember(string memberUniqueName)
			{
				FindDimensionForMember(memberUniqueName)?.SetFunctions.RemoveAll(f => f is Sorting);
			}

			public void RemoveAllSorting()
			{
				RemoveSortings(_ => true);
			}

			/// <summary>Removes the sortings by value (those with a slice), keeping sorts by caption or key.</summary>
			public void RemoveAllValueSorting()
			{
				// A sorting counts as by value when its Type is Value or it carries a slice;
				// caption and key sortings without a slice stay.
				RemoveSortings(s => s.Type == SortingType.Value || s.Slice.Count > 0);
			}

			/// <summary>
			/// Covers the set functions on each axis as well as those on each dimension of every
			/// axis.
			/// </summary>
			private void RemoveSortings(Predicate<Sorting> predicate)
			{
				foreach (Axis axis in Report.Axes)
				{
					axis.SetFunctions.RemoveAll(f => f is Sorting s && predicate(s));
					foreach (Dimension dim in axis.Dimensions)
					{
						dim.SetFunctions.RemoveAll(f => f is Sorting s && predicate(s));
					}
				}
			}

			private Sorting AddLevelSorting(string memberUniqueName, Sorting sort)
			{
				Dimension dim = FindDimensionForMember(memberUniqueName);
				if (dim is null)
				{
					return null;
				}
				// A dimension keeps a single Sorting: earlier ones are removed first.
				dim.SetFunctions.RemoveAll(f => f is Sorting);
				dim.SetFunctions.Add(sort);
				return sort;
			}

			private Dimension FindDimensionForMember(string memberUniqueName)
			{
				// Maps the member to its hierarchy through HIERARCHY_UNIQUE_NAME; the result is
				// null when the report does not contain that hierarchy, which callers check.
				return Report.FindDimension(DataEngine.GetMemberProp(Report.Connection, memberUniqueName, "HIERARCHY_UNIQUE_NAME"));
			}

			private void AddSlice(DimensionCollection target, IEnumerable<Tuple<string, string>> slice)
			{
				foreach (var (hierarchy, member) in slice.Select(t => (t.Item1, t.Item2)))
				{
					target.Add(CreateSliceDimension(hierarchy, DataEngine.InitMember(Report.Connection, member)));
				}
			}

			/// <summary>
			/// Builds a new dimension for the hierarchy that selects just the given item as a
			/// Member.
			/// </summary>
			private Dimension CreateSliceDimension(string hierarchyUniqueName, SelectionItem item)
			{
				Dimension dim = DataEngine.InitDimension(Report.Connection, hierarchyUniqueName);
				dim.MemberSelections.Add(new MemberSelection { Item = item, SelectionType = MemberSelectionType.Member });
				return dim;
			}

			#endregion

			/// <summary>
			/// A sub-cube matches a hierarchy when it holds exactly one dimension with that unique
			/// name; the whole chain is walked from the root.
			/// </summary>
			public bool HasSubCubeForHierarchy(string hierarchyUniqueName)
			{
				SubCube sc = Report.SubCube;
				while (sc is not null)
				{
					if (SubCubeAppliesForHierarchy(sc, hierarchyUniqueName))
					{
						return true;
					}
					sc = sc.NestedSubCube;
				}
				return false;
			}

			public bool HasSubCubeForMember(string memberUniqueName)
			{
				return HasSubCubeForLevel(GetLevelForSet(memberUniqueName));
			}

			public bool HasSubCubeForLevel(string levelUniqueName)
			{
				SubCube sc = Report.SubCube;
				while (sc is not null)
				{
					if (SubCubeAppliesForLevel(sc, levelUniqueName))
					{
						return true;
					}
					sc = sc.NestedSubCube;
				}
				return false;
			}

			public bool HasLabelFilterForMember(string memberUniqueName)
			{
				return HasLabelFilterForLevel(GetLevelForSet(memberUniqueName));
			}

			public bool HasLabelFilterForLevel(string levelUniqueName)
			{
				SubCube sc = Report.SubCube;
				while (sc is not null)
				{
					// Only sub-cubes with a single Search on the level count as label filters.
					if (SubCubeAppliesForLevel<Search>(sc, levelUniqueName))
					{
						return true;
					}
					sc = sc.NestedSubCube;
				}
				return false;
			}

			public bool HasValueFilterForMember(string memberUniqueName)
			{
				return HasValueFilterForLevel(GetLevelForSet(memberUniqueName));
			}

			public bool HasValueFilterForLevel(string levelUniqueName)
			{
				SubCube sc = Report.SubCube;
				while (sc is not null)
				{
					// Both Filter and Ranking sub-cubes on the level count as value filters.
					if (SubCubeAppliesForLevel<Filter>(sc, levelUniqueName) || SubCubeAppliesForLevel<Ranking>(sc, levelUniqueName))
					{
						return true;
					}
					sc = sc.NestedSubCube;
				}
				return false;
			}

			#endregion Public Methods

			#region Private Methods

			/// <summary>
			/// Every sub-cube insertion sets WriteSubSelectForSelectAxes.
			/// </summary>
			private void SubCubeAdded()
			{
				Report.WriteSubSelectForSelectAxes = true;
			}

			private void AddSubCubeAtTop(Dimension dim)
			{
				SubCube sc = new();
				sc.Selections.Dimensions.Add(dim);
				sc.UseReportWhereClause = true;
				sc.NestedSubCube = Report.SubCube;
				Report.SubCube = sc;

				SubCubeAdded();
			}

			/// <summary>
			/// With chain P1 → P2 → U, where P is a pivot-table sub-cube, the new S goes in as P1 →
			/// P2 → S → U. When the root is not a pivot-table sub-cube, or there is none, S becomes
			/// the root.
			/// </summary>
			private void AddSubCubeAtBottom(Dimension dim)
			{
				SubCube sc = new();
				sc.Selections.Dimensions.Add(dim);
				sc.UseReportWhereClause = true;
				if (Report.SubCube is null || !SubCubeIsFromPivotTable(Report.SubCube))
				{
					SubCube rubc = Report.SubCube;
					Report.SubCube = sc;
					sc.NestedSubCube = rubc;
				}
				else
				{
					SubCube lastptsc = Report.SubCube;
					while (lastptsc.NestedSubCube is not null && SubCubeIsFromPivotTable(lastptsc.NestedSubCube))
					{
						lastptsc = lastptsc.NestedSubCube;
					}
					SubCube rubc = lastptsc.NestedSubCube;
					lastptsc.NestedSubCube = sc;
					sc.NestedSubCube = rubc;
				}

				SubCubeAdded();
			}

			/// <summary>
			/// The pivot-table shape is one dimension carrying exactly one set function with
			/// QueryStyle Filter; the shapes built in CreateSetObjects plus one set function match
			/// it.
			/// </summary>
			public bool SubCubeIsFromPivotTable(SubCube sc)
			{
				return sc.Selections.Dimensions.Count == 1 &&// one dimension there
					sc.Selections.Dimensions[0].SetFunctions.Count == 1 &&// with one set function
					sc.Selections.Dimensions[0].SetFunctions[0].QueryStyle == QueryStyles.Filter; //that filters
			}

			protected string GetLevelForSet(string memberUniqueName)
			{
				return DataEngine.GetMemberProp(Report.Connection, memberUniqueName, "LEVEL_UNIQUE_NAME");
			}

			/// <summary>
			/// Looks up the hierarchy through the level's HIERARCHY_UNIQUE_NAME, builds a dimension
			/// that selects the level, and, when a measure is given, a measures dimension that
			/// selects it as a Member.
			/// </summary>
			private void CreateSetObjects(string levelUniqueName, SelectionItem measure, out Dimension dim, out Dimension dimmeas)
			{
				string hierUn = DataEngine.GetLevelProp(Report.Connection, levelUniqueName, "HIERARCHY_UNIQUE_NAME");

				dim = DataEngine.InitDimension(Report.Connection, hierUn);
				dim.MemberSelections.Add(new MemberSelection(DataEngine.InitLevel(Report.Connection, levelUniqueName), MemberSelectionType.Level, 0));

				if (measure is null)
				{
					dimmeas = null;
				}
				else
				{
					dimmeas = DataEngine.InitDimension(Report.Connection, Report.MeasuresHierarchyUniqueName);
					dimmeas.MemberSelections.Add(new MemberSelection(measure, MemberSelectionType.Member, 0));
				}
			}

			private bool SubCubeAppliesForHierarchy(SubCube sc, string hierarchyUniqueName)
			{
				return sc.Selections.Dimensions.Count == 1 &&
					sc.Selections.Dimensions[0].UniqueName == hierarchyUniqueName;
			}

			/// <summary>
			/// Matches because CreateSetObjects gives the sub-cube's dimension a single selection
			/// whose item is the level.
			/// </summary>
			private bool SubCubeAppliesForLevel(SubCube sc, string levelUniqueName)
			{
				return sc.Selections.Dimensions.Count == 1 &&
					sc.Selections.Dimensions[0].MemberSelections.Count == 1 &&
					sc.Selections.Dimensions[0].MemberSelections[0].Item.UniqueName == levelUniqueName;
			}

			/// <summary>
			/// Besides sitting on the level, the sub-cube must carry exactly one set function of
			/// type T.
			/// </summary>
			private bool SubCubeAppliesForLevel<T>(SubCube sc, string levelUniqueName) where T : SetFunction
			{
				return SubCubeAppliesForLevel(sc, levelUniqueName) &&
					sc.Selections.Dimensions[0].SetFunctions.Count == 1 &&
						sc.Selections.Dimensions[0].SetFunctions[0] is T;
			}

			public void RemoveHierarchySubCubeForMember(string memberUniqueName)
			{
				RemoveHierarchySubCube(DataEngine.GetMemberProp(Report.Connection, memberUniqueName, "HIERARCHY_UNIQUE_NAME"));
			}

			public void RemoveHierarchySubCubeForLevel(string levelUniqueName)
			{
				RemoveHierarchySubCube(DataEngine.GetLevelProp(Report.Connection, levelUniqueName, "HIERARCHY_UNIQUE_NAME"));
			}

			public void RemoveHierarchySubCube(string hierarchyUniqueName)
			{
				RemoveAllSubCubes(sc => SubCubeAppliesForHierarchy(sc, hierarchyUniqueName));
			}

			public void RemoveLevelSubCubeForMember(string memberUniqueName)
			{
				string level = GetLevelForSet(memberUniqueName);
				// Removes only Search, Filter or Ranking sub-cubes on the level, whereas
				// RemoveLevelSubCube removes any sub-cube on the level.
				RemoveAllSubCubes(sc => SubCubeAppliesForLevel<Search>(sc, level) || SubCubeAppliesForLevel<Filter>(sc, level) || SubCubeAppliesForLevel<Ranking>(sc, level));
			}

			public void RemoveLevelSubCube(string levelUniqueName)
			{
				RemoveAllSubCubes(sc => SubCubeAppliesForLevel(sc, levelUniqueName));
			}

			private bool SubCubeAppliesSetFunction(SubCube sc)
			{
				return SubCubeAppliesSetFunction<Search>(sc) || SubCubeAppliesSetFunction<Filter>(sc) || SubCubeAppliesSetFunction<Ranking>(sc);
			}

			private bool SubCubeAppliesSetFunction<T>(SubCube sc) where T : SetFunction
			{
				return sc.Selections.Dimensions.Count == 1 &&
					sc.Selections.Dimensions[0].SetFunctions.Count == 1 &&
						sc.Selections.Dimensions[0].SetFunctions[0] is T;
			}

			/// <summary>
			/// Removes every sub-cube, on any level or hierarchy, whose single dimension has a
			/// single Search, Filter or Ranking.
			/// </summary>
			public void RemoveAllSubCubes()
			{
				RemoveAllSubCubes(SubCubeAppliesSetFunction);
			}


			/// <summary>
			/// Each RemoveSubCube call unlinks one match and starts again from the root; the loop
			/// stops when a full pass finds none.
			/// </summary>
			private void RemoveAllSubCubes(Predicate<SubCube> predicate)
			{
				while (RemoveSubCube(predicate))
				{

				}
			}

			/// <summary>
			/// Unlinks the first matching sub-cube by pointing its predecessor, or Report.SubCube
			/// for the root, at its successor.
			/// </summary>
			private bool RemoveSubCube(Predicate<SubCube> predicate)
			{
				SubCube previous = null;
				SubCube sc = Report.SubCube;
				while (sc is not null)
				{
					if (predicate(sc))
					{
						SubCube nextsc = sc.NestedSubCube;
						if (previous is null)
							Report.SubCube = nextsc;
						else
							previous.NestedSubCube = nextsc;
						return true;
					}
					previous = sc;
					sc = previous.NestedSubCube;
				}
				return false;
			}

			#endregion Private Methods
		}

		/// <summary>
		/// Determine if the supplied member is on the lowest visible level of its hierarchy.
		/// </summary>
		protected bool IsLowestVisibleLevel(GridMemberCell cell)
		{
			// Returns true when the member has levels below it and all of them are hidden.
			// Example: in levels 0–3 with 2 and 3 hidden, a level-1 member is lowest even if it
			// has children. A member on the last level, or a hierarchy without hidden levels,
			// falls through to the XL3_HAS_CHILDREN check.
			var selProps = DataEngine.GetMemberProps(Report.Connection, cell.UniqueName);
			Dimension hier = Report.FindDimension(selProps["HIERARCHY_UNIQUE_NAME"]);
			if (hier.HiddenLevels.Count > 0)
			{
				int memLevelNum = int.Parse(selProps["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
				var levelPropsA = DataEngine.GetHierLevels(Report.Connection, hier.UniqueName).OrderBy(l => int.Parse(l["LEVEL_NUMBER"], CultureInfo.InvariantCulture)).ToArray();
				bool allDrillsHidden = true;
				bool foundDrill = false;
				for (int i = memLevelNum + 1; i < levelPropsA.Length; i++)
				{
					foundDrill = true;
					if (!hier.HiddenLevels.Contains(levelPropsA[i]["LEVEL_UNIQUE_NAME"]))
					{
						allDrillsHidden = false;
						break;
					}
				}
				if (foundDrill && allDrillsHidden)
				{
					return true;
				}
			}
			return !DataEngine.SchemaStringToBool(DataEngine.GetMemberProp(Report.Connection, cell.UniqueName, "XL3_HAS_CHILDREN"));
		}

		/// <summary>
		/// Determine if the member selections in a dimension represent a selection only of the All member, with no others.
		/// This is to help determine if it is appropriate to add an "All" under a specific member on the lowest level.
		/// e.g. Product Category - All isn't currently under Bicycles, but we want it to be.
		/// </summary>
		protected bool IsAllMemberSelectionOnly(Dimension dim, bool ignoreDrills)
		{
			// Any set function disqualifies the dimension, and so do drills unless ignoreDrills is
			// set.
			if ((!ignoreDrills && dim.DrilledMembers.Count > 0) || dim.SetFunctions.Count > 0)
			{
				return false;
			}
			Dictionary<string, string> lvlProps = DataEngine.GetHierProps(Report.Connection, dim.UniqueName);

			// Two items are enough to tell apart no selection, exactly one, and more than one.
			MemberSelection[] mss = dim.MemberSets.SelectMany((set) => set.MemberSelections, (set, sel) => sel)
				.Take(2)
				.ToArray();

			switch (mss.Length)
			{
				case (0):
					//No selections - does the default member equal the all member for this dim?
					return lvlProps["DEFAULT_MEMBER"] == lvlProps["ALL_MEMBER"];

				case (1):
					MemberSelection ms = mss[0];
					if (ms.SelectionType != MemberSelectionType.Member)
					{
						return false;
					}
					if (ms.Item.UniqueName == lvlProps["ALL_MEMBER"])
					{
						return true;
					}
					// A DefaultMember selection counts as All only when the hierarchy's default
					// member is its All member.
					if (ms.Item is DefaultMember)
					{
						return lvlProps["DEFAULT_MEMBER"] == lvlProps["ALL_MEMBER"];
					}
					return false;

				default:
					return false;
			}
		}

		public bool HasOnlyAttributeHierarchies()
		{
			var de = DataEngine;
			var conn = Report.Connection;
			// All over an empty hierarchy list returns true.
			return de.GetHierarchies(conn).All(h => de.GetHierOrigin(conn, h["HIERARCHY_UNIQUE_NAME"]).IsAttributeHierarchy);
		}

		public bool CanSetupDefaultDrillableAttributePaths()
		{
			var de = DataEngine;
			var conn = Report.Connection;
			// Requires only attribute hierarchies, relational query support and at least one table
			// hierarchy.
			return HasOnlyAttributeHierarchies() && de.GetUsableQueryTypes(conn).HasFlag(QueryTypes.Relational) && de.GetTableHierarchies(conn).Any();
		}

		/// <summary>
		/// Existing paths are cleared first, so without relational support the report ends up with
		/// none. For each table hierarchy, the dimension whose caption equals the table caption is
		/// found. Its levels, in XL3_TABLEHIERLVL_NUMBER order, are matched to hierarchies in that
		/// dimension with the level column's caption, and the matches form one path. Unmatched
		/// tables and levels are logged and skipped, and empty paths are not added.
		/// </summary>
		public void SetupDefaultDrillableAttributePaths()
		{
			var de = DataEngine;
			var conn = Report.Connection;

			Report.DrillableAttributePaths.Clear();
			if (!de.GetUsableQueryTypes(conn).HasFlag(QueryTypes.Relational))
			{
				return;
			}
			var tableHiers = de.GetTableHierarchies(conn);
			var dims = de.GetDimensions(conn);
			var hiers = de.GetHierarchies(conn);

			foreach (var thier in tableHiers)
			{
				var tableName = thier["XL3_TABLEHIER_TABLENAME"];
				var tableCaption = de.GetTableProp(conn, tableName, "XL3_TABLE_CAPTION");
				var thierCaption = thier["XL3_TABLEHIER_CAPTION"];
				var dim = dims.FirstOrDefault(d => d["DIMENSION_CAPTION"] == tableCaption);
				if (dim == null)
				{
					_logger.Debug("Did not find dimension with caption {caption}", tableCaption);
					continue;
				}

				var thierLevels = de.GetTableHierarchyLevels(conn, thier["XL3_TABLEHIER_TABLENAME"], thier["XL3_TABLEHIER_NAME"]).OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"], CultureInfo.InvariantCulture));
				var attributes = new List<DrillableAttribute>();
				foreach (var lvl in thierLevels)
				{
					var lvlColName = lvl["XL3_TABLEHIERLVL_COLUMN"];
					var tabularColumn = de.GetTableColumn(conn, lvl["XL3_TABLEHIERLVL_TABLENAME"], lvlColName);
					Dictionary<string, string> hier = hiers.FirstOrDefault(h =>
						h["DIMENSION_UNIQUE_NAME"] == dim["DIMENSION_UNIQUE_NAME"] &&
						h["HIERARCHY_CAPTION"] == tabularColumn["XL3_COLUMN_CAPTION"]);
					if (hier == null)
					{
						_logger.Debug("Did not find hier in {dimension} with caption {caption}", dim["DIMENSION_UNIQUE_NAME"], lvl["XL3_TABLEHIERLVL_CAPTION"]);
						continue;
					}
					attributes.Add(new DrillableAttribute()
					{
						UniqueName = hier["HIERARCHY_UNIQUE_NAME"]
					});
				}
				if (attributes.Count > 0)
				{
					var path = new DrillableAttributePath();
					path.Attributes.AddRange(attributes);
					Report.DrillableAttributePaths.Add(path);
				}
			}
		}

		public DrillableAttributePath GetDrillableAttributePath(string attributeHierUniqueName)
		{
			// Returns the first path that contains the hierarchy, or null.
			return Report.DrillableAttributePaths.FirstOrDefault(path => path.Attributes.Any(attr => attr.UniqueName == attributeHierUniqueName));
		}

		/// <summary>
		/// Returns true for any hierarchy that is not the last in its dimension collection, meaning
		/// another hierarchy follows it to drill into.
		/// </summary>
		public bool IsAttributeDrillableInPath(string attributeHierUniqueName)
		{			
			var hier = Report.FindDimension(attributeHierUniqueName);			
			return hier.Dimensions.LastOrDefault() != hier;
		}		

		bool ShouldUseDrillableAttributePath(Axes axis, string hierarchy, string uniqueName)
		{
			// All four conditions must hold: the report flag, a compact axis, a following
			// hierarchy, and a member whose MEMBER_TYPE is not the All type.
			return Report.UseDrillableAttributePaths && ShouldUseDrillableAttributePath(axis) && IsAttributeDrillableInPath(hierarchy) &&
				int.Parse(DataEngine.GetMemberProp(Report.Connection, uniqueName, "MEMBER_TYPE"), CultureInfo.InvariantCulture) != (int)TalmeVio.View.MemberType.MDMEMBER_TYPE_ALL;
		}

		bool ShouldUseDrillableAttributePath(Axes axis)
		{
			return ReportContainer is not null && ReportContainer.CompactAxes.Contains(axis);
		}

		/// <summary>
		/// Drills the next hierarchy's DEFAULT_MEMBER at its own level, with the outer path
		/// extended by the drilled member. Example: outer members [A] and drilled member B give
		/// outer [A, B]. If the next hierarchy is left with no asymmetric drills, drills on it and
		/// every later hierarchy are cleared.
		/// </summary>
		void DrillAndExpandAttributePathAsymetric(Axes axis, string hierarchy, DrilledMemberAsymmetric dma)
		{
			var oldDim = Report.FindDimension(hierarchy);
			var dims = oldDim.Dimensions;
			int oldIdx = dims.IndexOf(oldDim);
			var newDim = dims[oldIdx + 1];

			var newDimCasted = Report.FindDimension(newDim.UniqueName);

			string defMember = DataEngine.GetHierProp(Report.Connection, newDim.UniqueName, "DEFAULT_MEMBER");
			int levelNum = int.Parse(DataEngine.GetMemberProp(Report.Connection, defMember, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);
			DrilledMemberAsymmetric drAverage = new DrilledMemberAsymmetric(levelNum, defMember, dma.OuterMembers.ConcatOne(dma.UniqueName).ToArray());
			newDimCasted.DrillMember(drAverage);

			if (newDimCasted.DrilledMembersAsym.Count == 0)
			{
				for (int i = oldIdx + 1; i < dims.Count; i++)
				{
					dims[i].ClearDrills();
				}
			}
		}

		/// <summary>
		/// The member is carried into the next hierarchy at that hierarchy's last level, using the
		/// ordered levels. The old hierarchy's set functions are held back during DrillAcross and
		/// then appended to the new one.
		/// </summary>
		void DrillIntoAttributePath(Axes axis, string hierarchy, string member)
		{
			var de = DataEngine;
			var conn = Report.Connection;
			var oldDim = Report.FindDimension(hierarchy);
			int oldDimIdx = oldDim.Dimensions.IndexOf(oldDim);
			var newDim = oldDim.Dimensions[oldDimIdx + 1];


			//Get column and place a selection item for the lowest level into the new dimension
			var thislevel = de.GetHierLevelsOrdered(conn, newDim.UniqueName).Last();

			var oldHierarchy = Report.FindDimension(oldDim.UniqueName);
			var ssfs = oldHierarchy.SetFunctions.ToArray();
			oldHierarchy.SetFunctions.Clear(); // if we don't do this when we switch dims in DrillAcross() the crossjoins end up in the wrong order !

			DrillAcross(newDim.UniqueName, thislevel["LEVEL_UNIQUE_NAME"], new[] { member });

			var newdim = Report.FindDimension(newDim.UniqueName);
			// The saved set functions are added after any the new hierarchy already has.
			newdim.SetFunctions.AddRange(ssfs);
		}

		/// <summary>
		/// Each dimension's selections are cleared when the dimension is first met. A member with a
		/// parent selects that parent as a Member, plus a Level selection of it when
		/// includeChildren is set, once per parent. A root member selects level 0 once per
		/// dimension. Axes that do not use dimension selections are skipped.
		/// </summary>
		public List<Dimension> ZoomOut(IEnumerable<GridMemberCell> members, bool includeChildren)
		{
			List<Dimension> zoomedoutDims = new List<Dimension>();
			HashSet<string> parentsDrilledDown = new HashSet<string>();
			HashSet<string> allLevelsDone = new HashSet<string>();
			foreach (GridMemberCell mem in members)
			{
				Axis axis = Report.Axes[mem.Axis];
				if (axis.UsingDimensionSelections)
				{
					Dimension dim = axis.Dimensions[mem.Dimension];
					if (!zoomedoutDims.Contains(dim))
					{
						dim.ClearMemberSelections();
						zoomedoutDims.Add(dim);
					}

					string aboveUn = DataEngine.GetMemberProp(Report.Connection, mem.UniqueName, "PARENT_UNIQUE_NAME");
					if (aboveUn == null)
					{
						if (!allLevelsDone.Contains(dim.UniqueName))
						{
							// Index 0 of the hierarchy's levels is the top level, whose members
							// replace a root member's view.
							string lvlUn = DataEngine.GetLevelProp(Report.Connection, dim.UniqueName, 0, "LEVEL_UNIQUE_NAME");
							Level level = DataEngine.InitLevel(Report.Connection, lvlUn);
							dim.MemberSelections.Add(new MemberSelection(level));
							allLevelsDone.Add(dim.UniqueName);
						}
					}
					else if (!parentsDrilledDown.Contains(aboveUn))
					{
						var typeList = new List<MemberSelectionType>() { MemberSelectionType.Member };
						if (includeChildren)
						{
							typeList.Add(MemberSelectionType.Level);
						}
						foreach (MemberSelectionType selType in typeList)
						{
							Member level = DataEngine.InitMember(Report.Connection, aboveUn);
							dim.MemberSelections.Add(new MemberSelection(level, selType, 0));
						}
						parentsDrilledDown.Add(aboveUn);
					}
				}
			}
			return zoomedoutDims;
		}

		/// <summary>
		/// Clears the axis and, unless tuples is empty, adds one member set holding a single
		/// TupleArray selection. The hierarchies come from the first tuple's members. Columns store
		/// [member, tuple] and other axes [tuple, member]. Example: three tuples of two members
		/// give 2×3 on Columns and 3×2 on Rows. A tuple longer than the first overruns the array,
		/// and a shorter one leaves nulls.
		/// </summary>
		public void SetupAxis(Axes ax, IEnumerable<string[]> tuples, CustomSelectionItem.MemberModes? memberMode = null)
		{
			var axis = Report.Axes[ax];
			axis.Clear();
			var tuplesA = tuples.ToArray();
			if (tuplesA.Length == 0)
			{
				return;
			}
			var dims = tuples.First().Select(mem => DataEngine.GetMemberProp(Report.Connection, mem, "HIERARCHY_UNIQUE_NAME")).ToArray();

			string[,] tuplesarray = (ax == Axes.Columns) ? new string[dims.Length, tuplesA.Length] : new string[tuplesA.Length, dims.Length];

			for (int tupIdx = 0; tupIdx < tuplesA.Length; ++tupIdx)
			{
				string[] tup = tuplesA[tupIdx];
				for (int memIdx = 0; memIdx < tup.Length; memIdx++)
				{
					if (ax == Axes.Columns)
					{
						tuplesarray[memIdx, tupIdx] = tup[memIdx];
					}
					else
					{
						tuplesarray[tupIdx, memIdx] = tup[memIdx];
					}
				}
			}

			var ts = new TupleArray() { Orientation = ax, Dimensionality = new StringArrayVariable(dims), Tuples = new StringVariableArray2D(tuplesarray), CustomSelectionItemMemberMode = memberMode };
			var membs = new MemberSet();
			membs.MemberSelections.Add(new MemberSelection(ts));
			axis.MemberSets.Add(membs);
		}

	}
}
