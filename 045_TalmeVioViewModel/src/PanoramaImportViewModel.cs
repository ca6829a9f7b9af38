/*
 * Imports a saved pivot view from an XML file into a new grid. Browse sets Filename through a file
 * picker, and then LoadInformation parses the document and fills Server, Database and Cube from
 * the cube's Properties element. Import must come after that, because it reads the parsed document
 * kept in _doc. Import opens a connection and builds a report whose dimensions, selected members,
 * drill-downs and row and column placement follow the file. It then wraps the report in a grid and
 * shows it as the only entry of ImportedItems, where Edit and Delete act on SelectedItem.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Xml;
using System.Text;
using System.Windows;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ReportDefinition;

namespace TalmeVio.ViewModel
{
	public class PanoramaImportViewModel : ViewModelBase
	{
		XmlDocument _doc;
		ViewModelBase _selectedItem;
		string _cube;
		string _database;
		string _server;
		string _fileName;
        
		public PanoramaImportViewModel(ApplicationContext ctx) : base(ctx)
		{
			Browse = new RelayCommand(_ => OnBrowse());
			// Import is enabled only once a file name is set; Edit and Delete need a selection.
			Import = new RelayCommand(_ => OnImport(), _ => !string.IsNullOrEmpty(Filename));
			Edit = new RelayCommand(_ => OnEdit(), _ => SelectedItem != null);
			Delete = new RelayCommand(_ => OnDelete(), _ => SelectedItem != null);
			
			ImportedItems = new ObservableCollection<ViewModelBase>();
		}

		void OnEdit()
		{
			// Only grid entries can be edited; other selections do nothing.
			if (SelectedItem is GridEditorViewModel)
			{
				var gridvm = SelectedItem as GridEditorViewModel;
                // Modifying the grid in modal dialog keeps things seperate until we want to save or introduce a document tabbed view
                FormExtensions.ShowDialog<IGridEditor>(f =>
																{
																	f.Grid = gridvm.Grid;
																});
            }
		}

		void OnDelete()
		{
			ImportedItems.Remove(SelectedItem);
		}

        private void OnImport()
		{
			// Each import replaces whatever the previous one produced.
			ImportedItems.Clear();

			var conn = Workbook.Connections.AddConnection(Server, Database, Cube, new Dictionary<string, string>())
					   as Data.Connection;

			var cube = _doc.SelectSingleNode(@"/pnView/Root/Cube");

			var report = BuildReport(conn, cube);

			var grid = new Grid();
			grid.Report = report;

			ImportedItems.Add(new GridEditorViewModel(_ctx, grid));
		}

		private Report BuildReport(Data.Connection conn, XmlNode cube)
		{
			var report = DataEngine.BuildReport(conn, false);
			
			// Every dimension starts off the filter axis, and ToList copies the list first so
			// moving dimensions does not change the sequence being walked. Only dimensions found
			// in the file are moved back to Filters below.
			report.Axes[Axes.Filters].Dimensions.ToList().ForEach((d) => { d.Move(Axes.Unused); });

			foreach(XmlNode dim in cube.SelectSingleNode("Dimensions").ChildNodes)
			{
				// Dimension entries are child elements whose names start with Dim; the DimNames,
				// DimOrder and DimHidden elements are excluded.
				if(dim.Name.StartsWith("Dim") &&
					dim.Name != "DimNames" &&
					dim.Name != "DimOrder" && 
					dim.Name != "DimHidden")
				{
					var dprops = dim.SelectSingleNode("Properties");

					if(dprops == null)
					{
						continue;
					}
					
					Dimension d;
					var dname = dprops.Attributes["Name"].Value;

					// Dimensions named in the file but absent from the report are skipped.
					if (!report.TryFindDimension(dname, out d))
					{
						continue;
					}

					// Get Members
					var members = GetMembers(conn, d, dim.SelectSingleNode("Selected")).ToList();
					var expanded = GetMembers(conn, d, dim.SelectSingleNode("Expanded"));
					
					var noTotalColumn = dprops.Attributes["State"]?.Value == "2";

					// All expanded members (rows) must exist in the slicer. We use a set of expanded items to remove them later on
					// if they are there already
					var expandedChildren = expanded.SelectMany(m => DataEngine.GetMemberChildren(conn, m.UniqueName)
													.Select(c => c["MEMBER_UNIQUE_NAME"]));

					// An expanded member is added to the selection unless it is already selected
					// or is a child of another expanded member. Example: with [A] and its child
					// [A].[B] both expanded and neither selected, [A] is added and [A].[B] is not,
					// but both are recorded as drilled at their level numbers.
					foreach(var mem in expanded)
					{
						if(!members.Exists(m => m.UniqueName == mem.UniqueName) &&
							!expandedChildren.Contains(mem.UniqueName))
						{
							members.Add(mem);
						}

						d.DrilledMembers.Add(new DrilledMember(
							                    int.Parse(DataEngine.GetMemberProp(conn, mem.UniqueName, "LEVEL_NUMBER")),
							                    mem.UniqueName));
					}

					members.ForEach(m => d.MemberSelections.Add(new MemberSelection(m)));

					// Just move this at the end when everything is set
					d.Move(Axes.Filters);
				}
			}


			// Axis placement comes from DimsX for columns and DimsY for rows; names that match no
			// dimension are ignored by the null-conditional call.
			GetUniqueNames(cube.SelectSingleNode("DimsX")).ToList()
				      .ForEach(d => report.FindDimension(d)?.Move(Axes.Columns));

			GetUniqueNames(cube.SelectSingleNode("DimsY")).ToList()
							  .ForEach(d => report.FindDimension(d)?.Move(Axes.Rows));

			return report;
		}

		/// <summary>
		/// Yields the bracketed unique names stored in a node, read either from its Value attribute
		/// or from a base64 Value child element.
		/// </summary>
		private IEnumerable<string> GetUniqueNames(XmlNode node)
		{
			if (node == null)
			{
				yield break;
			}

			var attr = node.Attributes["Value"];
			string str = null;

			if (attr != null)
			{
				str = attr.Value;
			}
			else
			{
				var valueNode = node.SelectSingleNode("Value");
				if (valueNode.Attributes["dt:dt"]?.Value == "bin.base64")
				{
					// Line breaks inside the base64 text are removed before decoding, and the
					// bytes are read as UTF-8.
					var bytes = Convert.FromBase64String(valueNode.InnerText.Replace("\r\n", ""));
					str = Encoding.UTF8.GetString(bytes);
				}
			}

			if (str != null)
			{
				// Names are separated by {} or newlines, and only pieces that start with [ and end
				// with ] are kept. Example: "[Time]{}[Product]" yields [Time] and then [Product].
				foreach (var dim in str.Replace("{}", "\n").Split('\n'))
				{
					if (dim.StartsWith("[") && dim.EndsWith("]"))
					{
						yield return dim;
					}
				}
			}
		}

		private IEnumerable<Member> GetMembers(Data.Connection conn, Dimension dim, XmlNode srcnode)
		{
			// A missing Selected or Expanded node yields no members, and names that InitMember
			// returns null for are dropped.
			if (srcnode != null)
			{
				foreach (var m in GetUniqueNames(srcnode))
				{
					var newm = DataEngine.InitMember(conn, m);

					if (newm != null)
					{
						yield return newm;
					}
				}
			}
		}

		void LoadInformation()
		{
			_doc = new XmlDocument();
			// With no resolver set, external references in the document are not fetched while
			// loading.
			_doc.XmlResolver = null;
			_doc.Load(Filename);

			var cube = _doc.SelectSingleNode(@"/pnView/Root/Cube");
			var cubeprops = cube.SelectSingleNode("Properties");

			Server = cubeprops.Attributes["CubeAddress"].Value;
			Database = cubeprops.Attributes["CubeDB"].Value;
			Cube = cubeprops.Attributes["CubeName"].Value;

		}

		void OnBrowse()
		{
			var file = "";

			if (FormExtensions.ShowDialog<IFilePicker>(f => { f.FileExtensions = new[] {"(Panorama Files) *.xml|*.xml"}; },
				                             f => {file = f.Filename;}) == true)
			{
				Filename = file;
				LoadInformation();
			}
		}

		public ICommand Edit { get; set; }

		public ICommand Delete { get; set; }

		public ViewModelBase SelectedItem
		{
			get => _selectedItem;
			set
			{
				if (_selectedItem != value)
				{
					_selectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
				}
			}
		}
		public ObservableCollection<ViewModelBase> ImportedItems { get; private set; }

		public ICommand Browse { get; set; }

		public ICommand Import { get; set; }

		public string Cube
		{
			get => _cube;
			set
			{
				if (_cube != value)
				{
					_cube = value;
					OnPropertyChanged(nameof(Cube));
				}
			}
		}

		public string Database
		{
			get => _database;
			set
			{
				if (_database != value)
				{
					_database = value;
					OnPropertyChanged(nameof(Database));
				}
			}
		}

		public string Server
		{
			get => _server;
			set
			{
				if (_server != value)
				{
					_server = value;
					OnPropertyChanged(nameof(Server));
				}
			}
		}

		public string Filename
		{
			get => _fileName;
			set
			{
				if (_fileName != value)
				{
					_fileName = value;
					OnPropertyChanged(nameof(Filename));
				}
			}
		}
	}
}
