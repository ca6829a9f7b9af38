/*
 * Lets the user pick one member of an OLAP hierarchy, or a range, and exposes the choice as a
 * MemberSelection, a caption and a variable. SetDimension points the HierarchyTree at a hierarchy
 * through the current connection and rebuilds Items from its nodes. The MemberSelected overloads
 * then replace the selection's item and close the dropdown. The selection object is shared by
 * SelectedValue, SelectedUniqueName, MemberVariable and GetMemberSelection, so each reads the
 * latest pick.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
	public class MemberPickerViewModel : RangeViewModel
	{
		Connection _conn;
		bool _isDropdownOpen = false;
		string _selectedValue;
		MemberSelection _memberSelection;
		string _hierarchyUniqueName;
		bool _canUserPickRange;

		public HierarchyTree TreeBuilder { get; private set; }

		/// <summary>
		/// Subscribers are attached directly to TreeBuilder's event, so it must already exist when
		/// they subscribe.
		/// </summary>
		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated
		{
			add { TreeBuilder.OptionsUpdated += value; }
			remove { TreeBuilder.OptionsUpdated -= value; }
		}

		protected void OnOptionsUpdated(OlapNodeOptions options)
		{
			TreeBuilder?.OnOptionsUpdated(options);
		}

		/// <summary>
		/// TreeBuilder is built and given its options before anything else uses it. With no
		/// selection yet, UpdateSelectedValue leaves the shown value blank.
		/// </summary>
		public MemberPickerViewModel(ApplicationContext ctx, Connection conn) : base(ctx, true)
		{
			_conn = conn;
			Items = new ObservableCollection<OlapNodeViewModel>();
			TreeBuilder = new HierarchyTree(Context.Settings.LanguageID);
			TreeBuilder.Options.MaxChildNodes = Context.Settings.MaxLevelMembers;
			TreeBuilder.Options.MeasuresShowAggregateColumns = Context.Settings.MeasuresShowAggregateColumns;
			OnOptionsUpdated(TreeBuilder.Options);
			UpdateSelectedValue();
		}

		/// <summary>
		/// The dimension is cleared first, while the old connection is still in place. The new
		/// connection takes effect on the next SetDimension.
		/// </summary>
		internal void SetConnection(Connection connection)
		{
			SetDimension((string)null, null);
			_conn = connection;
		}

		private void UpdateSelectedValue()
		{
			if (_memberSelection == null || _memberSelection.Item is DefaultMember) // Defaults to All so show blank
				SelectedValue = "";
			else
				SelectedValue = _memberSelection.Item.Caption;
		}

		public bool IsDropdownOpen
		{
			get { return _isDropdownOpen; }
			set
			{
				if (_isDropdownOpen != value)
				{
					_isDropdownOpen = value;
					OnPropertyChanged("IsDropdownOpen");
				}
			}
		}

		/// <summary>
		/// Looks up the member's properties through the connection, wraps them in a node view
		/// model, and hands that to the OlapNodeViewModel overload. The result is that overload's
		/// result.
		/// </summary>
		public bool MemberSelected(String memberUniqueName)
		{
			MemberNode m = new MemberNode(DataEngine, _conn, DataEngine.GetMemberProps(_conn, memberUniqueName),
                            new OlapNodeOptions(Settings.LanguageID), null);
			OlapNodeViewModel mem = new OlapNodeViewModel(Context, m,null);
			return MemberSelected(mem);
		}

		/// <summary>
		/// Stores the given selection object itself and leaves range mode. It always reports
		/// success.
		/// </summary>
		public bool MemberSelected(MemberSelection selection)
		{
			_memberSelection = selection;

			UseRange = false;

			IsDropdownOpen = false;

			UpdateSelectedValue();

			return true;
		}

		/// <summary>
		/// Returns false and changes nothing unless the node's builder is a MemberNode. The item
		/// comes from the data engine for tabular aggregate measures and for connected members.
		/// Without a connection, caption and unique name are copied from the node.
		/// </summary>
		public bool MemberSelected(OlapNodeViewModel mem)
		{
			bool updated = false;

			if (mem != null && mem.NodeBuilder is MemberNode)
			{
				if (_memberSelection == null)
				{
					_memberSelection = new MemberSelection();
				}
                if (mem.NodeBuilder is TabularAggregateMeasureNode measure)
                {
                    _memberSelection.Item = DataEngine.InitTabularAggregateMeasure(_conn, measure.TableName, measure.ColumnName);
                }
				else if (_conn == null)
				{
					_memberSelection.Item = new TalmeVio.Data.ReportDefinition.Member() { Caption = mem.NodeBuilder.Caption, UniqueName = mem.NodeBuilder.UniqueName, IsValid = true };
				}
				else
				{
					_memberSelection.Item = DataEngine.InitMember(_conn, mem.NodeBuilder.UniqueName); // invocation ensures unique name is correctly set
				}
				
				UseRange = false;
				updated = true;
			}

			if (updated)
			{
				IsDropdownOpen = false;
				UpdateSelectedValue();
			}
			return updated;
		}

		public string SelectedValue
		{
			get { return _selectedValue; }
			set
			{
				if (_selectedValue != value)
				{
					_selectedValue = value;
					OnPropertyChanged("SelectedValue");
					// SelectedUniqueName is raised as well because it reads the same selection as
					// the caption.
					OnPropertyChanged("SelectedUniqueName");
				}
			}
		}


		[XmlIgnore]
		public string SelectedUniqueName
		{	// If no Member is set will return null- fine for selection but some things need a default 
			// member so need to choose the accordingly
			get { return _memberSelection?.Item?.UniqueName; }
		}

		/// <summary>
		/// In range mode this is a range variable. Otherwise it is a string variable holding the
		/// selected unique name, which may be null.
		/// </summary>
		public IVariable<string> MemberVariable =>
			UseRange ? (IVariable<string>)new StringRangeVariable(Range) :
					   new StringVariable(SelectedUniqueName);

		bool _isConnected = true;
		public bool IsConnected
		{
			get { return _isConnected; }
			set
			{
				if (IsConnected != value)
				{
					_isConnected = value;
					OnPropertyChanged("IsConnected");
				}
			}
		}


		/// <summary>
		/// Asks the tree to refresh, then replaces Items with a new view model for each top-level
		/// node.
		/// </summary>
		private void UpdateItems()
		{
			TreeBuilder.UpdateTreeView();
			Items.Clear();
			Items.AddRange(TreeBuilder.Nodes.Select(m => new OlapNodeViewModel(_ctx, m,null)));
		}

		public ObservableCollection<OlapNodeViewModel> Items { get; private set; }

		/// <summary>
		/// Expects a selection to exist already, as set by SetDimension or MemberSelected. The item
		/// is replaced by a range item, so the shown caption follows the range.
		/// </summary>
		public override void SetRange(Model.Range range)
		{
			base.SetRange(range);
			_memberSelection.Item = new RangeSelectionItem(range);
			UpdateSelectedValue();
		}

		/// <summary>
		/// Returns a copy, so callers cannot change this picker's selection through it.
		/// </summary>
		public MemberSelection GetMemberSelection()
		{
			MemberSelection s = new MemberSelection();
			s.CopyFrom(_memberSelection);
			return s;
		}

		public string HierarchyUniqueName => _hierarchyUniqueName;

		protected bool _isEnabled = true;

		public virtual bool IsEnabled
		{
			// Enabled only when the flag is set and both a connection and a hierarchy are present.
			// SetDimension raises IsEnabled because the hierarchy part can change there.
			get { return _isEnabled && _conn != null && _hierarchyUniqueName != null; }
			set
			{
				if (_isEnabled != value)
				{
					_isEnabled = value;
					OnPropertyChanged("IsEnabled");
				}
			}
		}


		internal void SetDimension(Dimension dim, MemberSelection selectedMember = null) =>
			SetDimension(dim?.UniqueName,selectedMember);

		/// <summary>
		/// Passing the current hierarchy again does nothing, even when a different selectedMember
		/// is given. Otherwise the selection becomes the given one, or a default member that shows
		/// as blank.
		/// </summary>
		internal void SetDimension(string hierarchyUniqueName, MemberSelection selectedMember = null)
		{
			if (_hierarchyUniqueName == hierarchyUniqueName)
				return;

			_memberSelection = selectedMember ?? new MemberSelection(new DefaultMember(), MemberSelectionType.None, 0);

			if (_memberSelection.Item is IRangeContainer ITableMember)
			{
				// Calls the base SetRange rather than the override, so the range is loaded without
				// replacing the selection's item.
				base.SetRange(ITableMember.Range);
			}
			_hierarchyUniqueName = hierarchyUniqueName;
			// With a null hierarchy the tree keeps its previous context, but Items are still
			// rebuilt below.
			if (hierarchyUniqueName != null)
				TreeBuilder.SetOlapContext(DataEngine, _conn, Settings, hierarchyUniqueName);

			UpdateSelectedValue();
			UpdateItems();
			OnPropertyChanged("IsEnabled");
		}

		public bool CanUserPickRange
		{
			get { return _canUserPickRange; }
			set
			{
				if (value != CanUserPickRange)
				{
					_canUserPickRange = value;
					OnPropertyChanged("CanUserPickRange");
				}
			}
		}

	}
}
