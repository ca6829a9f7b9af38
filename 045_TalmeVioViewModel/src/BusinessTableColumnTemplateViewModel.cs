/*
 * Edits one column of a business table template and writes the changes into the underlying
 * BusinessTableTemplateColumn model. The collection class keeps one column view model per template
 * column, built from the template's Columns list. Pickers such as expression, chart type, rule
 * type and row member write to the template as soon as they change. Caption templates, the outer
 * tuple and the expression parts are written back only in AcceptEdit. Columns of the MDX
 * expression type also get a column slice over every column-axis hierarchy except the last, plus
 * one part view model per expression part, and are reordered by dragging onto another column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using Axis = TalmeVio.Data.ReportDefinition.Axis;
using IVariable = TalmeVio.IVariable;

namespace TalmeVio.ViewModel
{
	public class BusinessTableTemplateColumnViewModelCollection :
		SyncedSerialisableObservableCollection<TalmeVio.Model.BusinessTableTemplateColumn, BusinessTableTemplateColumnViewModel>
	{
		/// <summary>
		/// The factory wraps each model column, and the x =&gt; x.Template selector maps a view
		/// model back to its model item so both lists stay aligned.
		/// </summary>
		public BusinessTableTemplateColumnViewModelCollection( ApplicationContext ctx, BusinessTableTemplateViewModel table ) :
			base( table.Template.Columns, x => new BusinessTableTemplateColumnViewModel( ctx, table, x ), x => x.Template )
		{
		}
	}

	public class BusinessTableTemplateColumnViewModel : ListItemViewModelBase
	{
		private BusinessTableTemplateViewModel _table;
		private CubeSliceViewModel _columnSlice;
		private List<BusinessTableTemplateColumnExpressionPartViewModel> _expressionParts;
		private ListItemViewModelBase _selectedExpression;

		public BusinessTableTemplateColumn Template => (BusinessTableTemplateColumn) EditingObject;
		internal Dictionary<int, string[]> OriginalCaptions { get; private set; }

		public BusinessTableTemplateColumnViewModel( ApplicationContext ctx, BusinessTableTemplateViewModel table, BusinessTableTemplateColumn template ) :
			base( ctx, GetCaption( table, template ) )
		{
			_table = table;
			EditingObject = template;
			Delete = new RelayCommand( OnDelete );
			Copy = new RelayCommand( OnCopy );
			Dragging = new RelayCommand( o => { } );
			DroppedOn = new RelayCommand( o => OnDroppedOn( o ), o => CanDropOn( o ) );
			// Each caption template is wrapped for editing and labelled from 1, e.g. the second
			// becomes "Header 2".
			CaptionTemplates =
				Template.CaptionTemplates.Select( ( x, i ) => ListItemViewModel.Create( Context, new StringRangeViewModel( Context, x, true ), $"{GetString( "Header" )} {i + 1}" ) ).ToList();
			// Holds whatever Template.Captions returned at construction.
			OriginalCaptions = Template.Captions;
			UpdateRowHierarchies();
			// Only MDX expression columns get these lists, so for other column types ChartTypes,
			// RuleTypes, Expressions and ExpressionParts stay null, and the getters below use ?.
			// for that reason.
			if( IsMdxExpression )
			{
				SetColumnSlice();
				PopulateExpressionParts();
				// The null entry is captioned "Number"; the others take their caption from the key
				// "mcChartType" plus the paired index, e.g. Line gives "mcChartType4".
				ChartTypes = new (MicroChartTypes? chartType, int? index)[]
						{ (null, null), (MicroChartTypes.Line, 4), (MicroChartTypes.Bar, 11), (MicroChartTypes.Bullet, 15) }.Select(
						( x, i ) => new ListItemViewModel<MicroChartTypes?>( Context, !x.chartType.HasValue ? GetString( "Number" ) : GetString( $"mcChartType{x.index}" ), x.chartType ) )
					.ToList();
				RuleTypes = new[] { (RuleTypes?) null, TalmeVio.Model.BusinessRules.RuleTypes.Create, TalmeVio.Model.BusinessRules.RuleTypes.Delete, TalmeVio.Model.BusinessRules.RuleTypes.Upsert, TalmeVio.Model.BusinessRules.RuleTypes.Reset }.Select(
					x => new ListItemViewModel<RuleTypes?>( Context, x == null ? null : GetString( "CalculatedRuleTypes_" + x.ToString() ), x ) ).ToList();
				// Each entry's Name holds the formula with {XL3Expr0} and {XL3Expr1} as
				// placeholders for part 1 and part 2; the IIf forms yield NULL when part 2 is zero
				// instead of dividing by it.
				Expressions = new List<ListItemViewModelBase>()
				{
					new ListItemViewModelBase(Context,"{XL3Expr0}", GetString("Value")),
					new ListItemViewModelBase(Context,"{XL3Expr0} - {XL3Expr1}", GetString("Delta")),
					new ListItemViewModelBase(Context,"IIf({XL3Expr1} = 0, NULL, ({XL3Expr0} - {XL3Expr1}) / {XL3Expr1} * 100)", GetString("DeltaPctX100")),
					new ListItemViewModelBase(Context,"IIf({XL3Expr1} = 0, NULL, ({XL3Expr0} - {XL3Expr1}) / {XL3Expr1})", GetString("DeltaPct")),
					new ListItemViewModelBase(Context,"IIf({XL3Expr1} = 0, NULL, {XL3Expr0} / {XL3Expr1})", GetString("Percentage")),
				};
				// Going through the property setter writes the formula back and aligns the number
				// of expression parts; a stored formula that matches no entry leaves the selection
				// null and the setter does nothing.
				SelectedExpression = Expressions.FirstOrDefault(e => e.Name == Template.Expression);
			}
		}

		private void PopulateExpressionParts()
		{
			// Rebuilt from the template each time, so earlier part view models are replaced;
			// captions run "Part 1", "Part 2".
			ExpressionParts = Template.ExpressionParts.Select((expr,idx) => new BusinessTableTemplateColumnExpressionPartViewModel(Context,_table,this,expr){Caption = $"{GetString("Part")} {idx+1}"}).ToList();
		}

		internal void SetColumnSlice()
		{
			if( IsMdxExpression )
			{
				// Takes every column-axis hierarchy except the last, e.g. with three children only
				// indexes 0 and 1, the same range AcceptEdit writes to OuterTuple.
				var existingOuterTuple = _table.Report.Columns.Children
					.Where( (h, i) => i < _table.Report.Columns.Children.Count - 1 )
					.Select( _table.GetHierarchyUniqueName )
					.ToArray();
				Connection cube = _table.Table.Report.Connection;

				// Merges the current slice (null on the first call) with the outer tuple saved in
				// the template.
				var columnSlice = GetSlice( existingOuterTuple, ColumnSlice, Template.OuterTuple );
				ColumnSlice = new CubeSliceViewModel( Context, cube, columnSlice, existingOuterTuple, null, false, false, false, false, true, false, false );
				// Null during construction because parts are populated afterwards; on later calls
				// each part refreshes its own slice.
				if( ExpressionParts != null )
				{
					foreach( var exprPart in ExpressionParts )
					{
						exprPart.SetColumnSlice();
					}
				}
			}
		}

		internal Dictionary<string, TalmeVio.IVariable<string>> GetSlice( IEnumerable<string> hiers, CubeSliceViewModel existingSlice, DimensionCollection previousDimensions )
		{
			Connection cube = _table.Report.Connection;
			return BusinessTableTemplateViewModel.GetSlice( DataEngine, cube, hiers, existingSlice, previousDimensions );
		}

		public string ColumnName
		{
			get => Template.Name?.Value;
			set
			{
				if( value != Name )
				{
					// Null or empty input clears the name rather than storing an empty variable.
					Template.Name = (StringExtensions.IsNullOrEmpty( value )) ? null : new StringVariable( value );
					OnPropertyChanged( nameof( ColumnName ) );
				}
			}
		}

		internal void UpdateCaption()
		{
			this.Caption = GetCaption();
		}

		private string GetCaption()
		{
			return GetCaption( _table, Template );
		}

		private static string GetCaption( BusinessTableTemplateViewModel table, BusinessTableTemplateColumn template )
		{
			// Prefers the Captions entry with the smallest key; when that gives no value the
			// caption templates are used instead.
			var captions = template.Captions?.ItemWithMinOrDefault( x => x.Key ).Value ??
						   template.CaptionTemplates.Select( ct => ct.Value );
			string caption = null;
			// If at least one caption is non-empty, all of them are joined with ", "; otherwise a
			// row-member column falls back to its row dimension caption, and Skip/FirstOrDefault
			// gives null when RowMemberIndex is out of range.
			if( captions.Where( c => !c.IsNullOrEmpty() ).Any() )
			{
				caption = captions.Join( ", " );
			}
			else if( template.Type == BusinessTableTemplateColumn.Types.RowMember )
			{
				caption = table.Report.Rows.Axis.Dimensions.Skip( template.RowMemberIndex ).FirstOrDefault()?.Caption;
			}
			return caption;
		}

		public ICommand Copy { get; }

		private void OnCopy( object o )
		{
			_table.OnCopyColumn( this );
		}

		public ICommand Delete { get; }

		private void OnDelete( object o )
		{
			_table.OnDeleteColumn( this );
		}


		public ICommand Dragging { get; }
		public ICommand DroppedOn { get; }

		private bool CanDropOn( object o )
		{
			// Rejects dropping a column onto itself and any object that is not a column.
			return (o != this && o is BusinessTableTemplateColumnViewModel);
		}

		private void OnDroppedOn( object o )
		{
			if( !CanDropOn( o ) )
			{
				return;
			}

			var col = o as BusinessTableTemplateColumnViewModel;
			if( col != null )
			{
				var cols = _table.Columns;
				// Removing first makes IndexOf(this) refer to the shortened list, so the dragged
				// column lands just before the target: for [A,B,C], dropping C on A gives [C,A,B]
				// and dropping A on C gives [B,A,C].
				cols.Remove( col );
				cols.Insert( cols.IndexOf( this ), col );
			}
		}

		public bool IsRowMember => Template.Type == BusinessTableTemplateColumn.Types.RowMember;

		public bool IsMdxExpression => Template.Type == BusinessTableTemplateColumn.Types.MdxExpression;
		public List<ListItemViewModel<StringRangeViewModel>> CaptionTemplates { get; private set;}

		public CubeSliceViewModel ColumnSlice
		{
			get => _columnSlice;
			private set
			{
				if( value != ColumnSlice )
				{
					_columnSlice = value;
					OnPropertyChanged( nameof( ColumnSlice ) );
					// HasColumnSlice is derived from ColumnSlice, so it is notified too.
					OnPropertyChanged( nameof( HasColumnSlice ) );
				}
			}
		}

		/// <summary>
		/// False when the slice is null or has no entries.
		/// </summary>
		public bool HasColumnSlice => ColumnSlice?.Count > 0;

		public List<BusinessTableTemplateColumnExpressionPartViewModel> ExpressionParts
		{
			get => _expressionParts;
			set
			{
				if( value != ExpressionParts )
				{
					_expressionParts = value;
					OnPropertyChanged( nameof(ExpressionParts) );
				}
			}
		}

		public List<ListItemViewModelBase> Expressions { get; private set; }

		public ListItemViewModelBase SelectedExpression
		{
			get => _selectedExpression;
			set
			{
				if( value != SelectedExpression )
				{
					_selectedExpression = value;
					// The template is updated before UpdateExpressionParts, which reads the part
					// count from the selected formula.
					Template.Expression = SelectedExpression.Name;
					UpdateExpressionParts();
					OnPropertyChanged( nameof(SelectedExpression) );
					OnPropertyChanged( nameof(SelectedExpressionEquation) );
				}
			}
		}

		public string SelectedExpressionEquation
		{
			get
			{
				if (SelectedExpression == null) return null;
				var part1 = $"{GetString( "Part" )} 1";
				var part2 = $"{GetString( "Part" )} 2";
				var equation = "";
				// Turns each known formula into a readable equation, e.g. the delta formula gives
				// "=Part 1 - Part 2"; an unknown formula gives "=".
				switch( SelectedExpression.Name )
				{
					case "{XL3Expr0}":
						equation = part1;
						break;
					case "{XL3Expr0} - {XL3Expr1}":
						equation = part1 + " - " + part2;
						break;
					case "IIf({XL3Expr1} = 0, NULL, ({XL3Expr0} - {XL3Expr1}) / {XL3Expr1})":
						equation = "(" + part1 + " - " + part2 + ") / " + part2;
						break;
					case "IIf({XL3Expr1} = 0, NULL, ({XL3Expr0} - {XL3Expr1}) / {XL3Expr1} * 100)":
						equation = "(" + part1 + " - " + part2 + ") / " + part2 + " * 100";
						break;
					case "IIf({XL3Expr1} = 0, NULL, {XL3Expr0} / {XL3Expr1})":
						equation = part1 + " / " + part2;
						break;
				}
				return "=" + equation;
			}
		}

		private void UpdateExpressionParts()
		{
			var partCount = BusinessTableTemplateController.GetExpressionPartCount( SelectedExpression.Name );
			// Nothing is rebuilt when the count already matches.
			if( partCount != ExpressionParts.Count )
			{
				if( partCount < ExpressionParts.Count )
				{
					// Trims from the end so earlier parts keep their settings.
					while( Template.ExpressionParts.Count > partCount )
					{
						Template.ExpressionParts.RemoveAt( Template.ExpressionParts.Count - 1 );
					}
				}
				// Pads with blank parts up to the required count.
				while( Template.ExpressionParts.Count < partCount )
				{
					// Add a part
					Template.ExpressionParts.Add(new BusinessTableTemplateColumn.ExpressionPart( ));
				}
				PopulateExpressionParts();
			}
		}

		public override void AcceptEdit()
		{
			// Caption templates are replaced as a whole, keeping the edited order.
			Template.CaptionTemplates.Clear();
			Template.CaptionTemplates.AddRange( CaptionTemplates.Select( s => s.Value.GetVariable() ) );
			AxisViewModel columns = _table.Report.Columns;
			if( Template.Type == BusinessTableTemplateColumn.Types.MdxExpression )
			{
				Template.OuterTuple.Clear();
				// Same range as SetColumnSlice: every column dimension except the last becomes one
				// outer-tuple entry.
				for( var i = 0; i < columns.Axis.Dimensions.Count - 1; i++ )
				{
					var hier = columns.Axis.Dimensions[i];
					var dim = CreateSliceDimension( ColumnSlice, hier.UniqueName );
					Template.OuterTuple.Add( dim );
				}
				// Parts commit their own edits before the base commit.
				foreach( var exprPart in ExpressionParts )
				{
					exprPart.AcceptEdit();
				}
			}

			base.AcceptEdit();
		}

		internal Dimension CreateSliceDimension( CubeSliceViewModel slice, string hierarchy )
		{
			// Hierarchies missing from the slice get a default dimension from InitDimension
			// instead of failing.
			var sliceHier = slice.FirstOrDefault( d => d.Hierarchy == hierarchy );
			if( sliceHier == null )
			{
				Connection cube = _table.Table.Report.Connection;
				return DataEngine.InitDimension( cube, hierarchy );
			}
			else
			{
				return CreateSliceDimension( sliceHier );
			}
		}

		internal Dimension CreateSliceDimension( HierarchySliceViewModel sliceHier )
		{
			return CreateSliceDimension( sliceHier.MemberPicker );
		}

		internal Dimension CreateSliceDimension( MemberPickerViewModel memPicker )
		{
			Connection cube = _table.Table.Report.Connection;
			return BusinessTableTemplateViewModel.CreateSliceDimension( DataEngine, cube, memPicker );
		}

		private void UpdateRowHierarchies()
		{
			if( !IsRowMember )
			{
				return;
			}
			var rows = _table.Report.Rows;
			// Each row dimension becomes an entry whose value is its index, matching
			// Template.RowMemberIndex; SelectedRowMember is notified because its lookup depends on
			// this list.
			RowMembers = rows.Axis.Dimensions.Select( ( d,i ) => new ListItemViewModel<int>( Context, d.Caption, i ) ).ToList();
			OnPropertyChanged( nameof( RowMembers ) );
			OnPropertyChanged( nameof( SelectedRowMember ) );
		}
		public List<ListItemViewModel<int>> RowMembers { get; private set; }

		public ListItemViewModel<int> SelectedRowMember
		{
			// No backing field: the selection is derived from RowMemberIndex and is null if no
			// entry carries that index.
			get => RowMembers?.FirstOrDefault( x => x.Value == Template.RowMemberIndex );
			set
			{
				if( value != SelectedRowMember)
				{
					Template.RowMemberIndex = value.Value;
					OnPropertyChanged( nameof( SelectedRowMember ) );
				}
			}
		}

		public List<ListItemViewModel<MicroChartTypes?>> ChartTypes { get; private set;}
		public ListItemViewModel<MicroChartTypes?> SelectedChartType
		{
			// The null entry matches a template with no chart type.
			get => ChartTypes?.FirstOrDefault( ct => ct.Value == Template.ChartType );
			set
			{
				if( value != SelectedChartType )
				{
					Template.ChartType = value.Value;
					OnPropertyChanged( nameof( SelectedChartType ) );
				}
			}
		}
		public List<ListItemViewModel<RuleTypes?>> RuleTypes { get; private set; }

		public object SelectedRuleType
		{
			// A range-based rule type is returned as the variable itself; otherwise the list entry
			// with the same enum value is returned, and a null RuleType matches the null entry.
			get => Template.RuleType is RuleTypeRangeVariable range ? (object) range : RuleTypes?.FirstOrDefault( ct => ct.Value == Template.RuleType?.Value );
			set
			{
				if( value != SelectedRuleType )
				{
					// Both a range item and a rule-type item are accepted, and a null value in
					// either clears the rule type; any other value leaves the template unchanged
					// but still raises the notification.
					switch( value )
					{
						case ListItemViewModel<Range> range:
							Template.RuleType = (range.Value == null) ? null : new RuleTypeRangeVariable(range.Value);
							break;
						case ListItemViewModel<RuleTypes?> ruleType:
							Template.RuleType = !ruleType.Value.HasValue ? null : new RuleTypeVariable( ruleType.Value.Value );
							break;
					}
					OnPropertyChanged( nameof( SelectedRuleType ) );
				}
			}
		}
	}
}
