/*
 * Edits a chart's category axis as a row of sections, each backed by an AxisLine customised tuple
 * whose coordinate 0 holds a 1-based category index. The customised tuple collection is the
 * editing object. PopulateSections rebuilds the sorted Sections list from it after each add,
 * delete or index change, and DistributeSections then spreads the sections across Size in
 * proportion to the categories each one spans. Each SemanticAxisSection keeps its line type and
 * colour in the left border of its tuple's format and an optional separator in the right border.
 * AxisColor is stored on the template's X axis and copied to every section.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using static TalmeVio.Model.Borders;
using static TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.ViewModel.Charts
{
	/// <summary>
	/// This viewmodel is a helper for the ChartAxisOptionsViewModel -> ChartSeriesOptionsViewModel -> ChartTemplate.Semantic axes.
	/// The UI is bound to this viewmodel then writes the changes back to the template via a custom tuple.
	/// </summary>
	public class SemanticAxisViewModel : SerialisableObjectViewModelBase
	{
		private ChartTemplate _template;
		/// <summary>
		/// Caption per category; its Length bounds the valid section indexes 1..Length.
		/// </summary>
		private string[] _categories;
		private int _maxSectionIndex;

		private int _addSectionIndex;
		private Size _size;
		private ObservableCollectionEx<SemanticAxisSection> _sections;

		/// <summary>
		/// The URL to the help page describing how to use this feature.
		/// </summary>
		public override string HelpUrl => "https://help.example/dynamic-chart-ribbon-839b678f-6c03-4b3e-9c81-ba255a6c1059";

		private CustomisedTupleCollection CustomTuples => EditingObject as CustomisedTupleCollection;

		public SemanticAxisViewModel(ApplicationContext ctx, ChartTemplate template, string[] categories, CustomisedTupleCollection customTuples) : base(ctx)
		{
			_template = template;
			_categories = categories;

			// The tuples must be the editing object before PopulateSections runs, because
			// CustomTuples reads them from there.
			EditingObject = customTuples;

			AddSection = new RelayCommand((_) => OnAddSection(), (_) => CanAddSection());
			PopulateSections();
			// Runs after PopulateSections, which sets the MaxSectionIndex that the downward scan
			// starts from.
			SetDefaultAddSectionIndex();
		}

		public Color AxisColor
		{
			get => _template.ChartArea.AxisX.LineColor;
			set
			{
				if (value != AxisColor)
				{
					_template.ChartArea.AxisX.LineColor = value;
					// Every section's left border colour follows the axis colour, so the section
					// lines match the axis.
					UpdateSectionColours(AxisColor);
					OnPropertyChanged();
				}
			}
		}

		internal void UpdateSectionColours(Color color)
		{
			foreach (var section in Sections)
				section.AxisColor = color;
		}

		private void PopulateSections()
		{
			// Only AxisLine tuples with exactly one coordinate, at key 0, become sections; sorting
			// by index lets DistributeSections pair each section with the one after it.
			var sections = CustomTuples.Where(ct => ct.Type == CustomisedTuple.Types.AxisLine && ct.TupleCoordinates?.Count == 1 && ct.TupleCoordinates.ContainsKey(0))
									   .Select(ct => CreateSection(ct))
									   .OrderBy(s => s.Index)
									   .ToList();

			// At least one section should exist - hence add a hidden read-only section to show default behaviour.
			if (sections.Count == 0 || sections[0].Index != 1)
			{
				// Index 1 is always implied and we offer a read-only UI to show this to the user (minus close/delete)
				var sect = CreateTupleAndSection(1).Item2;
				// Example: tuples at 2 and 4 only get a read-only section 1 placed in front. Its
				// tuple is never added to CustomTuples.
				sect.IsReadOnly = true;
				sections.Insert(0, sect);
			}

			Sections = new ObservableCollectionEx<SemanticAxisSection>(sections);
			// Each rebuild replaces the collection and subscribes the new one, so item changes
			// from the current sections reach Sections_ItemPropertyChanged.
			Sections.ItemPropertyChanged += Sections_ItemPropertyChanged;
			DistributeSections();

			MaxSectionIndex = _categories.Length;
		}

		private void Sections_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var section = (SemanticAxisSection)sender;

			if (e.PropertyName == nameof(SemanticAxisSection.Index))
			{
				// A new index renames the section to its category and rebuilds, so the order and
				// the layout follow the new value.
				section.Name = GetCaption(section.Index);
				PopulateSections();
			}
			else if (e.PropertyName == "Deleted")
			{
				// Deleted is a pseudo-property raised by a section's Delete command. The tuple is
				// removed, the list is rebuilt, and commands are re-queried so that AddSection's
				// availability updates.
				var ct = section.CustomisedTuple;
				CustomTuples.Remove(ct);
				PopulateSections();
				CommandManager.InvalidateRequerySuggested();
			}
		}

		private SemanticAxisSection CreateSection(CustomisedTuple ct)
		{
			return new SemanticAxisSection(Context, ct, GetCaption(ct.TupleCoordinates[0].Value));
		}

		public ICommand AddSection { get; private set; }

		public int MaxSectionIndex
		{
			get => _maxSectionIndex;
			set
			{
				if (value != MaxSectionIndex)
				{
					_maxSectionIndex = value;
					OnPropertyChanged();
				}
			}
		}

		public int AddSectionIndex
		{
			get => _addSectionIndex;
			set
			{
				if (value != AddSectionIndex)
				{
					_addSectionIndex = value;
					OnPropertyChanged();
				}
			}
		}

		private int GetNextSectionIndex()
		{
			var uiSections = Sections.Where(s => s.ShowUI);
			// Gives one past the highest editable index, or 1 when only the read-only placeholder
			// exists.
			return (uiSections.Count() == 0 ? 0 : uiSections.Max(x => x.Index)) + 1;
		}

		private bool CanAddSection()
		{
			var idx = AddSectionIndex;
			// The read-only placeholder at 1 does not block a real section at 1. Example: with 4
			// categories and an editable section at 3, the allowed indexes are 1, 2 and 4.
			return AddSectionIndex >= 1 && idx <= _categories.Length && !Sections.Any(s => s.Index == idx && !s.IsReadOnly);
		}

		private void OnAddSection()
		{
			// Guards calls to Execute that come without a CanExecute check.
			if (!CanAddSection())
				return;

			var idx = AddSectionIndex;
			var (newTuple, newSection) = CreateTupleAndSection(idx);
			CustomTuples.Add(newTuple);
			// The rebuild creates a fresh section from the stored tuple; the section returned
			// alongside the tuple is not kept.
			PopulateSections();
			SetDefaultAddSectionIndex();
		}

		private void SetDefaultAddSectionIndex()
		{
			// Picks the highest index that has no editable section. Example: with 4 categories and
			// editable sections at 4 and 3, it picks 2. If every index is taken, AddSectionIndex
			// keeps its old value.
			for (int i = MaxSectionIndex; i >= 1; --i)
			{
				if (!Sections.Any(s => s.Index == i && !s.IsReadOnly))
				{
					AddSectionIndex = i;
					break;
				}
			}
		}

		private (CustomisedTuple, SemanticAxisSection) CreateTupleAndSection(int idx)
		{
			CustomisedTuple ct = new CustomisedTuple
			{
				Type = CustomisedTuple.Types.AxisLine,
				TupleCoordinates = new Dictionary<int, IVariable<int>>() { { 0, new IntVariable(idx) } }
			};
			var section = CreateSection(ct);
			// For a tuple without a format, the section constructor has already created a Format,
			// so the left border exists to take this colour.
			section.AxisColor = AxisColor;

			return (ct, section);
		}

		private string GetCaption(int idx)
		{
			// Indexes are 1-based: idx 1 maps to _categories[0]. An idx of 0 or one past the end
			// gets the localised Unknown text.
			var i = idx - 1;
			if (i > -1 && i < _categories.Length)
				return _categories[i];

			return GetString("Unknown");
		}
		public Size Size
		{
			get => _size;
			set
			{
				if (value != Size)
				{
					_size = value;
					OnPropertyChanged();
					// A new size lays the sections out again.
					DistributeSections();
				}
			}
		}

		private void DistributeSections()
		{
			// Layout waits until a size is known and there are categories to divide by.
			if (Size.IsEmpty || Sections.Count == 0 || _categories.Length == 0)
				return;

			for (int i = 0; i < Sections.Count; ++i)
			{
				var section = Sections[i];
				var start = section.Index - 1;
				// Each section spans from its own start to the next section's start, and the last
				// one runs to the end. Example: with 4 categories, width 400 and sections at 1 and
				// 3, the results are Left 0/Width 200 and Left 200/Width 200, truncated to whole
				// numbers.
				var end = i == Sections.Count - 1 ? _categories.Length : Sections[i + 1].Index - 1;
				section.Left = (int)(start / (float)_categories.Length * Size.Width);
				section.Width = (int)((end - start) / (float)_categories.Length * Size.Width);
			}
		}

		public ObservableCollectionEx<SemanticAxisSection> Sections
		{
			get => _sections;
			set
			{
				if (value != Sections)
				{
					_sections = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// One axis section bound to a single tuple: Index comes from coordinate 0, line style and
		/// colour from the format's left border, and the separator from its right border.
		/// </summary>
		public class SemanticAxisSection : ListItemViewModelBase
		{
			private double _left;
			private double _width;
			/// <summary>
			/// Line type codes shared by LineTypes and LineType: thin solid, thick solid and thick
			/// double.
			/// </summary>
			private const int ThinLine = 0;
			private const int ThickLine = 1;
			private const int DoubleLine = 2;
			private ListItemViewModel<int> _selectedLineType;

			internal CustomisedTuple CustomisedTuple { get; private set; }

			internal SemanticAxisSection(ApplicationContext ctx, CustomisedTuple ct, string name) : base(ctx, name)
			{
				CustomisedTuple = ct;

				// Initialise with a default border
				if (CustomisedTuple.Format == null)
				{
					// Thick is set first because, with no Format, LineType reports thin and
					// setting IsThinLine alone would do nothing. Setting thick creates the Format,
					// and thin then makes it a thin solid left border.
					IsThickLine = true;
					IsThinLine = true;
				}

				// Range edits come back as typed variables through IndexVariableRangeChanged.
				IndexVariableRange = new IntRangeViewModel(ctx, IndexVariable, true, IndexVariableRangeChanged, false) 
														{ UseTypedRangeVariablesInChangeEvent = true };

				LineTypes = new List<ListItemViewModel<int>>
				{
					ListItemViewModel.Create(ctx, ThinLine, GetString("Borders.BorderWeights_Thin")),
					ListItemViewModel.Create(ctx, ThickLine, GetString("Borders.BorderWeights_Thick")),
					ListItemViewModel.Create(ctx, DoubleLine, GetString("Borders.BorderStyles_Double"))
				};

				// Starts the selection at the item matching the tuple's current border.
				SelectedLineType = LineTypes.FirstOrDefault(l => l.Value == LineType);

				Delete = new RelayCommand((_) => OnDelete());
			}

			public bool IsReadOnly { get; internal set; }
			public bool ShowUI => !IsReadOnly;
			/// <summary>
			/// The default-behaviour UI is shown only for the read-only placeholder at index 1.
			/// </summary>
			public bool ShowDefaultUI => IsReadOnly && Index == 1;

			public ICommand Delete { get; private set; }
			private void OnDelete()
			{
				// Only raises the Deleted pseudo-property; the owning view model listens for it
				// and does the removal.
				OnPropertyChanged("Deleted");
			}

			public double Left
			{
				get => _left;
				set
				{
					if (value != Left)
					{
						_left = value;
						OnPropertyChanged();
					}
				}
			}

			public double Width
			{
				get => _width;
				set
				{
					if (value != Width)
					{
						_width = value;
						OnPropertyChanged();
					}
				}
			}

			public IVariable<int> IndexVariable
			{
				get => CustomisedTuple.TupleCoordinates[0];
				set
				{
					// Replaces coordinate 0 and also raises Index, which the owning view model
					// uses to rename the section and rebuild.
					CustomisedTuple.TupleCoordinates[0] = value;
					OnPropertyChanged();
					OnPropertyChanged(nameof(Index));
				}
			}

			public void IndexVariableRangeChanged(IVariable v)
			{
				// Variables of any other type are ignored.
				if (v is IVariable<int> i)
					IndexVariable = i;
			}

			public int Index => IndexVariable.Value;

			public Color AxisColor
			{
				get => CustomisedTuple.Format.Borders[BorderPositions.Left].Color;
				set
				{
					if (value != AxisColor)
					{
						CustomisedTuple.Format.Borders[BorderPositions.Left].Color = value;
						OnPropertyChanged();
					}
				}
			}
			public int LineType
			{
				get
				{
					if (CustomisedTuple.Format == null)
						return ThinLine;

					var b = CustomisedTuple.Format.Borders[BorderPositions.Left];
					// Thick with Double maps to DoubleLine, Thick with any other style maps to
					// ThickLine, and every other weight counts as thin.
					if (b.Weight == BorderWeights.Thick)
					{
						if (b.Style == BorderStyles.Double)
							return DoubleLine;
						else
							return ThickLine;
					}

					return ThinLine;
				}
				set
				{
					if (value != LineType)
					{
						// Hands off to the boolean setters, which write weight and style into the
						// left border.
						if (value == ThinLine)
							IsThinLine = true;
						else if (value == ThickLine)
							IsThickLine = true;
						else if (value == DoubleLine)
							IsDoubleLine = true;

						OnPropertyChanged();
					}
				}
			}

			public ListItemViewModel<int> SelectedLineType
			{
				get => _selectedLineType;
				set
				{
					if (value != SelectedLineType)
					{
						_selectedLineType = value;
						// A list selection writes through to the border via LineType.
						LineType = _selectedLineType.Value;
						OnPropertyChanged();
					}
				}
			}

			public List<ListItemViewModel<int>> LineTypes { get; private set; }

			private void SetLineType(BorderWeights weight, BorderStyles style)
			{
				if (CustomisedTuple.Format == null)
					CustomisedTuple.Format = new CellFormat();

				var border = CustomisedTuple.Format.Borders[BorderPositions.Left];
				border.Weight = weight;
				border.Style = style;

				// All three flags are raised because setting one style changes the other two.
				OnPropertyChanged(nameof(IsThinLine));
				OnPropertyChanged(nameof(IsThickLine));
				OnPropertyChanged(nameof(IsDoubleLine));
			}
			public bool IsThinLine
			{
				get => LineType == ThinLine;
				set
				{
					if (value != IsThinLine)
					{
						SetLineType(BorderWeights.Thin, BorderStyles.Solid);
					}
				}
			}

			public bool IsThickLine
			{
				get => LineType == ThickLine;
				set
				{
					if (value != IsThickLine)
					{
						SetLineType(BorderWeights.Thick, BorderStyles.Solid);
					}
				}
			}

			public bool IsDoubleLine
			{
				get => LineType == DoubleLine;
				set
				{
					if (value != IsDoubleLine)
					{
						SetLineType(BorderWeights.Thick, BorderStyles.Double);
					}
				}
			}

			public bool IsSeparator
			{
				get
				{
					if (CustomisedTuple.Format == null)
						return false;

					var style = CustomisedTuple.Format.Borders[BorderPositions.Right].Style;
					// None and Unset both mean no separator; any other right border style counts
					// as one.
					if (style == BorderStyles.None || style == BorderStyles.Unset)
						return false;

					// We could check other parameters like weight and color - but for now this is fine
					return true;
				}
				set
				{
					if (value != IsSeparator)
					{
						if (value)
						{
							if (CustomisedTuple.Format == null)
								CustomisedTuple.Format = new CellFormat();

							var border = CustomisedTuple.Format.Borders[BorderPositions.Right];
							// A separator is a thin dashed right border in the section's current
							// axis colour.
							border.Style = BorderStyles.Dashed;
							border.Weight = BorderWeights.Thin;
							border.Color = AxisColor;
						}
						else if (CustomisedTuple.Format != null)
						{
							var border = CustomisedTuple.Format.Borders[BorderPositions.Right];
							border.Style = BorderStyles.None;
							border.Weight = 0;
							border.Color = Color.Empty;
						}

						OnPropertyChanged();
					}
				}
			}
			public IntRangeViewModel IndexVariableRange { get; private set; }
		}
	}
}
