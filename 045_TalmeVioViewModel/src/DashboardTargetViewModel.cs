/*
 * Wraps one DashboardTarget model as a list item and exposes its fields as change-notifying
 * properties. Each setter writes straight through to the model and raises a notification only when
 * the value differs. LowerRange and UpperRange are held in the model in the unit whose factor is 1
 * (Inches). They are scaled on every read and write by a factor chosen from UnitOfMeasure, which
 * lives only in this view model. FixedColumns and FixedRows wrap the model's own collections once,
 * in the constructor.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
	public class DashboardTargetViewModel : ListItemViewModelBase
	{
		public enum DashboardUnits
		{
			Inches,
			CMs
		}

		/// <summary>
		/// Not stored in the model, so each new view model starts at the enum default Inches
		/// (factor 1) whatever unit was used before.
		/// </summary>
		private DashboardUnits _unitOfMeasure;

		public DashboardTarget DashboardTarget { get; private set; }

		/// <summary>
		/// The description doubles as the list item's name; the Description setter keeps Name equal
		/// to it afterwards.
		/// </summary>
		public DashboardTargetViewModel(ApplicationContext ctx, DashboardTarget targetmodel) : base(ctx, targetmodel.Description, null)
		{
			// EditingObject and DashboardTarget refer to the same model object, so edits made
			// through either are visible to both.
			EditingObject = DashboardTarget = targetmodel;

			// Built once here; if the model's dictionaries are later swapped for new instances,
			// these wrappers keep the old ones.
			FixedColumns = new SyncedDictionaryCollection<int, int>(DashboardTarget.FixedColumns);
			FixedRows = new SyncedDictionaryCollection<int, int>(DashboardTarget.FixedRows);
		}

		public string Description
		{
			get { return DashboardTarget.Description; }
			set
			{
				if (Description != value)
				{
					DashboardTarget.Description = value;
					// Keeps the list item's displayed name in step with the description.
					Name = value;
					OnPropertyChanged(nameof(Description));
				}
			}
		}


		public int TargetID
		{
			get { return DashboardTarget.TargetID; }
			set
			{
				if (TargetID != value)
				{
					DashboardTarget.TargetID = value;
					OnPropertyChanged(nameof(TargetID));
				}
			}
		}

		public int ViewedRows
		{
			get { return DashboardTarget.ViewedRows; }
			set
			{
				if (ViewedRows != value)
				{
					DashboardTarget.ViewedRows = value;
					OnPropertyChanged(nameof(ViewedRows));
				}
			}
		}

		public int ViewedColumns
		{
			get { return DashboardTarget.ViewedColumns; }
			set
			{
				if (ViewedColumns != value)
				{
					DashboardTarget.ViewedColumns = value;
					OnPropertyChanged(nameof(ViewedColumns));
				}
			}
		}

		public int Rows
		{
			get { return DashboardTarget.Rows; }
			set
			{
				if (Rows != value)
				{
					DashboardTarget.Rows = value;
					OnPropertyChanged(nameof(Rows));
				}
			}
		}

		public bool IsForPrinting
		{
			get { return DashboardTarget.IsForPrinting; }
			set
			{
				if (IsForPrinting != value)
				{
					DashboardTarget.IsForPrinting = value;
					OnPropertyChanged(nameof(IsForPrinting));
				}
			}
		}

		public bool LockAspectRatio
		{
			get { return DashboardTarget.LockAspectRatio; }
			set
			{
				if (LockAspectRatio != value)
				{
					DashboardTarget.LockAspectRatio = value;
					OnPropertyChanged(nameof(LockAspectRatio));
				}
			}
		}

		public double Ratio
		{
			get { return DashboardTarget.Ratio; }
			set
			{
				if (Ratio != value)
				{
					DashboardTarget.Ratio = value;
					OnPropertyChanged(nameof(Ratio));
				}
			}
		}

		public int Columns
		{
			get { return DashboardTarget.Columns; }
			set
			{
				if (Columns != value)
				{
					DashboardTarget.Columns = value;
					OnPropertyChanged(nameof(Columns));
				}
			}
		}

		public bool IsLandscape
		{
			get { return (DashboardTarget.IsLandscape); }
			set
			{
				if (DashboardTarget.IsLandscape != value)
				{
					DashboardTarget.IsLandscape = value;
					OnPropertyChanged(nameof(IsLandscape));
				}
			}
		}

		public double? LowerRange
		{
			get
			{
				var v = DashboardTarget.LowerRange;
				double c = UnitOfMeasureConversion;

				// Lifted arithmetic: a null model value stays null. Example: a stored 10 read with
				// CMs selected gives 10 * 2.54 = 25.4.
				return v * c;
			}
			set
			{
				// The inverse of the getter: entering 25.4 in CMs stores 25.4 / 2.54 = 10, and
				// null clears the range.
				var v = value is double d ? d / UnitOfMeasureConversion : (double?)null;

				// The comparison is made against the converted value, so the check is done in
				// model units.
				if (DashboardTarget.LowerRange != v)
				{
					DashboardTarget.LowerRange = v;
					OnPropertyChanged(nameof(LowerRange));
				}
			}
		}

		public double? UpperRange
		{
			get
			{
				var v = DashboardTarget.UpperRange;
				double c = UnitOfMeasureConversion;

				return v * c;
			}
			set
			{
				var v = value is double d ? d / UnitOfMeasureConversion : (double?)null;

				if (DashboardTarget.UpperRange != v)
				{
					DashboardTarget.UpperRange = v;
					OnPropertyChanged(nameof(UpperRange));
				}
			}
		}

		public DashboardUnits UnitOfMeasure
		{
			get { return _unitOfMeasure; }
			set
			{
				if (_unitOfMeasure != value)
				{
					_unitOfMeasure = value;
					OnPropertyChanged(nameof(UnitOfMeasure));
					// Both range getters depend on the unit, so their notifications are raised too
					// and bound views re-read the rescaled numbers.
					OnPropertyChanged(nameof(LowerRange));
					OnPropertyChanged(nameof(UpperRange));
				}
			}
		}

		private double UnitOfMeasureConversion
		{
			get
			{
				// Every value other than Inches falls to the 2.54 branch, so any enum member added
				// later would be treated like CMs.
				return UnitOfMeasure switch
				{
					DashboardUnits.Inches => 1,
					_ => 2.54,
				};
			}
		}

		public SyncedDictionaryCollection<int, int> FixedColumns { get; private set; }
		public SyncedDictionaryCollection<int, int> FixedRows { get; private set; }
	}
}
