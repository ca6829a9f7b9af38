/*
 * Backs editing of a workbook's publishing dependencies: an ordered list of dependent items, and
 * the objects that each user worksheet requires. The add commands open an object picker, write the
 * chosen object into the model, and then repopulate the matching view model. Move and delete edit
 * Workbook.DependencyTree directly and rebuild the item list afterwards. OK and Cancel forward
 * AcceptEdit or CancelEdit to the tree and to each worksheet before the base class runs. Any
 * IsManual change re-raises DependenciesFullAutomatic.
 */
using TalmeVio.Model;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TalmeVio.ViewModel.Dependencies
{
	public class WorkbookDependenciesViewModel : ViewModelBase
	{
		public override string HelpUrl => "https://help.example/customize-publishing-dependencies-ecba4dfe-135a-4003-8906-98e3dd6b96d5";

		public WorkbookDependenciesViewModel(ApplicationContext ctx) : base(ctx)
		{
			// The tree view model wraps Workbook.DependencyTree itself, so the model list and
			// Items share one order; MoveDependencyItem depends on that.
			DependencyTree = new DependentItemCollectionViewModel(Context, Workbook.DependencyTree);
			Worksheets = new ObservableCollectionEx<WorksheetRequirementsViewModel>(
				from ws in Workbook.Worksheets.UserWorksheets select new WorksheetRequirementsViewModel(Context, ws));

			Cancel = new RelayCommand(p => { CancelEdit(); });
			OK = new RelayCommand(p => { AcceptEdit(); });
			// Enabled only while a worksheet is selected.
			AddRequiredObject = new RelayCommand(_ => AddRequiredObjectExec(), _ => SelectedWorksheet is not null);
			AddDependentObject = new RelayCommand(_ => AddDependentObjectExec());
		}
		public System.Windows.Input.ICommand AddRequiredObject { get; private set; }
		public System.Windows.Input.ICommand AddDependentObject { get; private set; }

		private void AddRequiredObjectExec()
		{
			if (SelectedWorksheet is null)
				return;
			IGuidObject obj = null;
			if (Forms.FormExtensions.ShowDialog<Forms.IWorkbookDependenciesObjectPicker>(f =>
				{
					f.ShowSlicers = false;   // Explicitly prevent slicers from being added as required objects.
					f.Init();
				}, f => { obj = f.SelectedObject as IGuidObject; }) == true)
			{
				if (obj is not null)
				{
					// An object on the selected worksheet itself is not added as its own
					// requirement; objects with no worksheet compare as null here and are added.
					if ((obj as IEmbeddedObject)?.Location?.Worksheet?.Name == SelectedWorksheet.WorksheetName)
					{
						return;
					}

					// The model is changed first, then the worksheet's collections are rebuilt
					// from it.
					SelectedWorksheet.Worksheet.RequiredObjects.Objects.Add(obj.Guid);
					SelectedWorksheet.PopuateRequirementCollections();
				}
			}
		}

		private void AddDependentObjectExec()
		{
			IGuidObject obj = null;
			if (Forms.FormExtensions.ShowDialog<Forms.IWorkbookDependenciesObjectPicker>(f =>
			{
				f.Init();
			}, f => { obj = f.SelectedObject as IGuidObject; }) == true)
			{
				if (obj is not null)
				{
					// Create may return null, in which case nothing is added.
					DependentItem item = DependentItem.Create(Workbook, obj);
					if(item is not null)
					{
						Workbook.DependencyTree.Add(item);
						DependencyTree.PopulateItems();
					}
				}
			}
		}



		public DependentItemCollectionViewModel DependencyTree
		{
			get => _dependencyTree;
			set
			{
				if (DependencyTree != value)
				{
					// The old tree is unhooked so that it no longer raises
					// DependenciesFullAutomatic after being replaced.
					if (DependencyTree is not null)
						DependencyTree.PropertyChanged -= DependencyTree_PropertyChanged;

					_dependencyTree = value;

					if (DependencyTree is not null)
						DependencyTree.PropertyChanged += DependencyTree_PropertyChanged;

					OnPropertyChanged(nameof(DependencyTree));
				}
			}
		}
		DependentItemCollectionViewModel _dependencyTree;

		public ObservableCollectionEx<WorksheetRequirementsViewModel> Worksheets
		{
			get => _worksheets;
			set
			{
				if (Worksheets != value)
				{
					if (Worksheets != null)
						Worksheets.ItemPropertyChanged -= Worksheets_ItemPropertyChanged;
					_worksheets = value;
					if (Worksheets != null)
						Worksheets.ItemPropertyChanged += Worksheets_ItemPropertyChanged;
					OnPropertyChanged(nameof(Worksheets));
				}
			}
		}
		ObservableCollectionEx<WorksheetRequirementsViewModel> _worksheets;

		private void Worksheets_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// DependenciesFullAutomatic has no setter, so these handlers are its only
			// notification.
			if (e.PropertyName == "IsManual")
				OnPropertyChanged(nameof(DependenciesFullAutomatic));
		}

		private void DependencyTree_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsManual")
				OnPropertyChanged(nameof(DependenciesFullAutomatic));
		}

		public WorksheetRequirementsViewModel SelectedWorksheet
		{
			get => _selectedWorksheet;
			set
			{
				if (SelectedWorksheet != value)
				{
					_selectedWorksheet = value;
					OnPropertyChanged(nameof(SelectedWorksheet));
				}
			}
		}
		WorksheetRequirementsViewModel _selectedWorksheet;

		public override void CancelEdit()
		{
			DependencyTree.CancelEdit();
			foreach (WorksheetRequirementsViewModel ws in Worksheets)
			{
				ws.CancelEdit();
			}
			base.CancelEdit();
		}

		public override void AcceptEdit()
		{
			DependencyTree.AcceptEdit();
			foreach (WorksheetRequirementsViewModel ws in Worksheets)
			{
				ws.AcceptEdit();
			}
			base.AcceptEdit();
		}

		public void MoveDependencyItem(DependentItemViewModel item, bool moveUp)
		{
			// The item jumps past hidden neighbours to the next visible one; for example, moving C
			// up in [A, B(hidden), C] gives newIdx 0 and the order [C, A, B].
			int idx = Workbook.DependencyTree.IndexOf(item.Item);
			int newIdx = -1;
			if (moveUp)
			{
				// Walk backwards to find one that is visible, or stop if we get back to the start
				for (int i = idx - 1; i >= 0; i--)
				{
					if (DependencyTree.Items[i].IsVisible)
					{
						newIdx = i;
						break;
					}
				}
				// With nothing visible above it, the item goes to the top; an item already at
				// index 0 is removed and put back in place.
				if (newIdx == -1)
					newIdx = 0;
			}
			else
			{
				// Walk forwards to find one that is visible, or stop if we get to the end
				for (int i = idx + 1; i < DependencyTree.Items.Count; i++)
				{
					if (DependencyTree.Items[i].IsVisible)
					{
						newIdx = i;
						break;
					}
				}
				// With nothing visible below it, the item goes to the end.
				if (newIdx == -1)
					newIdx = DependencyTree.Items.Count - 1;
			}
			// The removal shifts later indices down by one, so moving A down in [A, B(hidden), C]
			// with newIdx 2 gives [B, C, A].
			Workbook.DependencyTree.RemoveAt(idx);
			Workbook.DependencyTree.Insert(newIdx, item.Item);
			// Items must be rebuilt because the model list changed underneath it.
			DependencyTree.PopulateItems();
		}

		public void DeleteDependencyItem(DependentItemViewModel item)
		{
			Workbook.DependencyTree.Remove(item.Item);
			DependencyTree.PopulateItems();
		}

		public void Populate()
		{
            DependencyTree.PopulateItems();
			foreach (var ws in Worksheets)
			{
				ws.PopuateRequirementCollections();
			}
		}

		public bool DependenciesFullAutomatic
		{
			get { return Workbook.DependenciesFullAutomatic; }
		}

		public int MaxArrowsPerCell
		{
			get => Workbook.DependencyTree.MaxArrowsPerCell;
			set
			{
				// The value is written straight to the model, with no edit buffering in this
				// class.
				if (value != MaxArrowsPerCell)
				{
					Workbook.DependencyTree.MaxArrowsPerCell = value;
					OnPropertyChanged(nameof(MaxArrowsPerCell));
				}
			}
		}

		public int MaxArrowsDepth
		{
			get => Workbook.DependencyTree.MaxArrowsDepth;
			set
			{
				if (value != MaxArrowsDepth)
				{
					Workbook.DependencyTree.MaxArrowsDepth = value;
					OnPropertyChanged(nameof(MaxArrowsDepth));
				}
			}
		}
	}
}
