/*
 * Wraps a DependentItemCollection and each of its DependentItem entries as view models for
 * editing. The collection view model rebuilds its Items list from the model when the tree is
 * replaced or PopulateItems is called, so changes to the model list only appear after that call.
 * Each item view model works out its caption by looking the item's ID up in the workbook, and
 * decides whether the item is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.Dependencies
{
	/// <summary>
	/// Represents a collection of DependentItems
	/// </summary>
	public class DependentItemCollectionViewModel : SerialisableObjectViewModelBase
	{
		public DependentItemCollectionViewModel(ApplicationContext ctx, DependentItemCollection deps) : base(ctx)
		{
			// Goes through the property setter, so Items is already filled once construction ends.
			DependencyTree = deps;
		}

		public DependentItemCollection DependencyTree
		{
			get => EditingObject as DependentItemCollection;
			set
			{
				if (DependencyTree != value)
				{
					// EditingObject must be set before PopulateItems, because PopulateItems reads
					// DependencyTree back from EditingObject; the null name tells bindings that
					// every property may have changed.
					EditingObject = value;
					PopulateItems();
					OnPropertyChanged(null);
				}
			}
		}

		public void PopulateItems()
		{
			// Creates new item view models on every call, in model order, so Items[i] always
			// matches model index i.
			Items = (from i in DependencyTree
					 select new DependentItemViewModel(Context, i)).ToList();
		}

		public bool IsManual
		{
			get => DependencyTree.IsManual;
			set
			{
				if (IsManual != value)
				{
					DependencyTree.IsManual = value;
					OnPropertyChanged(nameof(IsManual));
				}
			}
		}

		public List<DependentItemViewModel> Items
		{
			get => _items;
			set
			{
				if (Items != value)
				{
					_items = value;
					OnPropertyChanged(nameof(Items));
				}
			}
		}
		List<DependentItemViewModel> _items;

	}

	/// <summary>
	/// Represents a single DependentItem
	/// </summary>
	public class DependentItemViewModel : SerialisableObjectViewModelBase
	{
		public DependentItemViewModel(ApplicationContext ctx, DependentItem deps) : base(ctx)
		{
			Item = deps;
		}

		public DependentItem Item
		{
			get => EditingObject as DependentItem;
			set
			{
				if (Item != value)
				{
					EditingObject = value;
					OnPropertyChanged(null);
				}
			}
		}

		public string Caption
		{
			get
			{
				IGuidObject obj = null;
				// Five types store their ID as GUID text; new Guid throws FormatException if ID is
				// not valid GUID text.
				switch (Item.ItemType)
				{
					case DependentItem.ItemTypes.Grid:
						obj = Workbook.FindGrid(new Guid(Item.ID));
						break;
					case DependentItem.ItemTypes.DimensionSlicer:
						obj = Workbook.FindDimensionSlicer(new Guid(Item.ID));
						break;
					case DependentItem.ItemTypes.Table:
						obj = Workbook.FindTable(new Guid(Item.ID));
						break;
					case DependentItem.ItemTypes.QueryGenerator:
						obj = Workbook.FindQueryGenerator(new Guid(Item.ID));
						break;
					case DependentItem.ItemTypes.FreestyleReport:
						obj = Workbook.FindFreestyleReport(new Guid(Item.ID));
						break;
					default:
						// Any other type is shown as sheet name and raw ID, with no workbook
						// lookup.
						return Item.SheetName + " - " + Item.ID;
				}
				if (obj != null)
				{
					ICaptionProvider captionProvider = ServiceProvider.Current.GetInstance<ICaptionProvider>();
					return captionProvider.GetCaption(obj);
				}
				else
				{
					// Reached when the lookup finds nothing, for example "Unknown Grid on Sheet1
					// (id)".
					return "Unknown " + Item.ItemType.ToString() + " on " + Item.SheetName + " (" + Item.ID + ")";
				}
			}
		}

		public bool IsVisible
		{
			get
			{
				// Error and NamedRange are never shown; Cell and ExtensionFormula are hidden only
				// when their sheet is a format sheet; every other type is shown.
				switch (Item.ItemType)
				{
					case TalmeVio.Model.DependentItem.ItemTypes.Error:
					case TalmeVio.Model.DependentItem.ItemTypes.NamedRange:
						return false;
					case TalmeVio.Model.DependentItem.ItemTypes.Cell:
					case TalmeVio.Model.DependentItem.ItemTypes.ExtensionFormula:
						return !Workbook.IsFormatSheet(Item.SheetName);
					default:
						return true;
				}
			}
		}

	}
}
