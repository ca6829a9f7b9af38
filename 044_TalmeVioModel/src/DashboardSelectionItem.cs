/*
 * Refers to a dashboard by Guid, and optionally to one control on it, as a selection item. The
 * dashboard is looked up in the workbook on every access. The item also keeps a list of driving
 * control Guids, which DrivingReports expands into linked reports. GetMembers asks the dashboard
 * for its active members along the parent hierarchy. The extended XML adds the control Guid and
 * the driving controls to what the base class writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;
using Newtonsoft.Json;

namespace TalmeVio.Model
{
	public class DashboardSelectionItem :GuidObjectSelectionItem<Dashboard>
	{
		#region Variables

		/// <summary>
		/// Holds Guids rather than items, so each enumeration resolves them against the dashboard's
		/// current items.
		/// </summary>
		private List<Guid> _drivingControls;

		#endregion //Variables

		#region Constructor

		public DashboardSelectionItem(Workbook book) : this(book, null, null)
		{
		}

		public DashboardSelectionItem(Workbook book, Dashboard dashboard, DashboardItem dashboardControl) : base(book, dashboard)
		{
			SetDashboardItem(dashboardControl);
			_drivingControls = new List<Guid>();
		}

		public void SetDashboardItem(DashboardItem dashboardControl)
		{
			// A null control is stored as Guid.Empty.
			DashboardControlGuid = dashboardControl == null ? Guid.Empty : dashboardControl.Guid;
		}

		#endregion //Constructor

		#region Properties

		/// <summary>
		/// Gets the unique GUID identifier of an Dashboard object linked to this selection item.
		/// </summary>
		[JsonIgnore]
		public Guid DashboardControlGuid { get; private set; }

		#endregion //Properties

		#region Methods

		/// <summary>
		/// False both when the list is null and when it is empty.
		/// </summary>
		public bool HasDrivingControls { get { return _drivingControls?.Count > 0; } }

		public void AddDrivingControl(DashboardItem control)
		{
			// Adds a Guid only once, so the list holds no duplicates; removal below is skipped
			// when the Guid is absent.
			if (!_drivingControls.Contains(control.Guid))
			{
				_drivingControls.Add(control.Guid);
			}
		}

		public void RemoveDrivingControl(DashboardItem control)
		{
			if (_drivingControls.Contains(control.Guid))
			{
				_drivingControls.Remove(control.Guid);
			}
		}

		public IEnumerable<ILinkedReport> DrivingReports
		{
			get
			{
				// Evaluated lazily. A dimension slicer list yields every slicer in it, and any
				// other item yields its LinkedReport when that is not null. A Guid with no
				// matching item, or a missing dashboard, yields nothing. For example, a slicer
				// list holding three slicers plus a viewport that matches a grid gives four
				// reports.
				foreach (Guid g in _drivingControls)
				{
					var item = Dashboard?.Items.FirstOrDefault(i => i.Guid == g);
					if (item != null && item.ContainedObject is DimensionSlicerList)
					{
						var dimslists = item.ContainedObject as DimensionSlicerList;
						foreach (WorkbookDimensionSlicer slicerref in dimslists.Slicers)
						{
							yield return slicerref.Slicer;
						}
					}
					else if (item != null && item.LinkedReport != null)
					{
						yield return item.LinkedReport;
					}
				}
				yield break;
			}
		}

		#endregion //Methods

		#region Overrides

		public override string ToString()
		{
            return TextResources.GetString("DashboardSelectionItem");
		}

		/// <summary>
		/// Gets or sets the objects associated with this selection item.
		/// </summary>
		public Dashboard Dashboard 
		{ 
			// Looked up on every get, so this returns null once the workbook no longer has a
			// dashboard with this Guid.
			get { return Workbook.FindDashboard(_guid); } 
			set { SetObject(value); } 
		}
		protected override Dashboard GetObject()
		{
			return Dashboard;
		}


		/// <summary>
		/// Returns the collection of all members referenced in this selection item.
		/// </summary>
		/// <returns></returns>
		public override IList<string> GetMembers()
		{
            Dashboard d = Dashboard;
            if (d == null)
            {
                return new List<string>();
            }
            // Passes the item matching DashboardControlGuid, or null when no item matches.
            return d.GetActiveMembers(ParentHierarchy, d.Items.FirstOrDefault(i => i.Guid == DashboardControlGuid));
		}

		/// <summary>
		/// Gets the report information associated with the item.
		/// For dashboards there is no report associated with the selection item so null is always returned.
		/// </summary>
		public override Report Report
		{
			get { return null; }
		}

        public override string GetCaption()
        {
            Dashboard d = Dashboard;
            if (d != null)
            {
                return d.ToString();
            }
            else
            {
                // Placeholder caption used when the dashboard cannot be found.
                return "#DASH!";
            }
        }

		public override CustomSelectionItem Clone()
		{
            DashboardSelectionItem dsi = new DashboardSelectionItem(Workbook, Dashboard, Dashboard.Items.FirstOrDefault(i => i.Guid == DashboardControlGuid));
			// The driving Guids are added to the clone's own list, so later changes to either list
			// do not affect the other.
			dsi._drivingControls.AddRange(_drivingControls);
			return dsi;
		}

		#endregion //Overrides

		#region Xml

		internal override void WriteExtendedXml(XmlWriter writer)
		{
			writer.WriteElementString("dashboardcontrolguid", DashboardControlGuid.ToString());
            // Writes one controlguid element per driving control; with none, the wrapper is
            // written empty, which ReadExtendedXml handles through IsEmptyElement.
            writer.WriteStartElement("drivingcontrols");
            _drivingControls.ForEach(g => { writer.WriteElementString("controlguid", g.ToString()); });
            writer.WriteEndElement();
		}

		internal override void ReadExtendedXml(XmlReader reader)
		{
            switch (reader.LocalName)
			{
				case "dashboardcontrolguid":
					DashboardControlGuid = Guid.Parse(reader.ReadElementContentAsString());
					break;
                case "drivingcontrols":
                    // The list is cleared first so that loading replaces the driving controls
                    // rather than appending to them.
                    _drivingControls.Clear();
                    if (reader.IsEmptyElement)
                    {
                        reader.Read();
                        break;
                    }
                    reader.Read(); 
                    // Reads until the drivingcontrols end tag; nodes other than controlguid are
                    // stepped over.
                    while (reader.LocalName != "drivingcontrols")
                    {
                        if (reader.LocalName == "controlguid")
                        {
                            _drivingControls.Add(Guid.Parse(reader.ReadElementContentAsString()));
                        }
                        else
                        {
                            reader.Read();
                        }
                    }
                    // Consumes the drivingcontrols end tag before returning to the caller's loop.
                    reader.Read();
                    break;
                default:	
					base.ReadExtendedXml(reader);
					break;
			}
		}

		#endregion //Xml

		#region Xml Name Overrides
		protected override string ItemType
		{
			get { return "dashboardselectionitem"; }
		}

		protected override string GuidType
		{
			get { return "dashboard"; }
		}

		#endregion //Xml Name Overrides
	}




}
