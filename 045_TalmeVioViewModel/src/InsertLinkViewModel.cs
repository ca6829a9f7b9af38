/*
 * Builds and edits an XL3Link spreadsheet formula for one cell. The dialog collects a link target,
 * a friendly name, a link type and up to thirteen target/value rows. SetExistingLink parses an
 * existing XL3Link or TGKLink formula back into those fields and rows. Edits to a row fire
 * Cell_PropertyChanged, which appends a blank row once every row is filled and prunes other blank
 * rows. AcceptEdit turns the fields into =XL3Link(target,name,type,cell,value,...), writes it into
 * the cell and creates a hidden definitions sheet.
 */
using System;
using System.Collections.Generic;
using Autofac;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
    public class InsertLinkViewModel : ViewModelBase
    {
		/// <summary>
		/// One grid row: the cell to update and the value to put in it, each either a range or a
		/// typed value.
		/// </summary>
		public class Link
		{
			private ApplicationContext _ctx;
			private RangeViewModel _value;

			public Link( ApplicationContext ctx )
			{
				_ctx = ctx;
				TargetCell = new RangeViewModel( _ctx, true );
				ValueCell = new RangeViewModel( _ctx, true );
			}

			public RangeViewModel TargetCell { get; set; }

			public RangeViewModel ValueCell { get; set; }
		}

		public override String HelpUrl => @"https://help.example/link";

		/// <summary>
		/// Upper bound on grid rows; AddEmptyLinkRowForInput stops adding once it is reached.
		/// </summary>
		const int MAXROWS = 13;

		public InsertLinkViewModel( ApplicationContext ctx )
        {
            _ctx = ctx;
            InitialiseViewModel();
        }

        /// <summary>
        /// Order matters: the placeholder row is removed first so parsed pairs start at the top,
        /// and a fresh blank row is appended after them.
        /// </summary>
        public void SetExistingLink( Range range )
        {
            ClearEmptyLinkRow();
            
            // Formula is bound to the edited cell; AddGridPair and AcceptEdit later read its range
            // and workbook, so they need this to have run.
            Formula = new StringRangeViewModel( _ctx, null,true, null, false );
            Formula.SetRange( range );
            
            SetupForExistingFormula();

            AddEmptyLinkRowForInput();
        }
        
        public StringRangeViewModel Formula { get; private set; }

		public bool EnableExecutableScripts { get; set; }

		public StringRangeViewModel LinkTargetRange { get; set; }
        public StringRangeViewModel LinkFriendlyNameRange { get; set; }
		public IVariable<String> TargetRangeAddress { get; private set; }
        public IVariable<String> FriendlyNameAddress { get; private set; }
        public List<KeyValuePair<String, String>> UpdatePairs { get; private set; }
        public List<EnumViewModelHelper.EnumDropDownItemViewModel<LinkType>> LinkTypes { get; private set; }
        public EnumViewModelHelper.EnumDropDownItemViewModel<LinkType> SelectedLinkType { get; set; }
		public LinkType LinkType { get; set; }
		public bool LinkTypeEnabled { get; set; }
		public bool TargetEnabled { get; set; }

		private void InitialiseViewModel()
        {
            LinkTypeEnabled = true;

            LinkTargetRange = new StringRangeViewModel( _ctx, null, true, null, false );
            LinkFriendlyNameRange = new StringRangeViewModel( _ctx, null, true, null, false );

            // Script execution is offered only when EnableExecutableScripts is already true at
            // this point; the first entry in the list becomes the default type.
            var useableTypes = new List<LinkType> { LinkType.Hyperlink, LinkType.DoubleClick, LinkType.DoWritebackLink };

			if ( EnableExecutableScripts )
                useableTypes.Add( LinkType.ExecuteScript );

            LinkTypes = EnumViewModelHelper.CreateEnumCollectionSubset(useableTypes);

			SelectedLinkType = EnumViewModelHelper.SetSelectedItem( LinkTypes, LinkTypes[ 0 ].Value );
            LinkType = LinkTypes[ 0 ].Value;

            Links = new ObservableCollection<Link>();
            AddEmptyLinkRowForInput();
        }
        
        /// <summary>
        /// Arguments alternate between target and value; for example a, b, c, d becomes the pairs
        /// (a, b) and (c, d), and a trailing unpaired argument is dropped.
        /// </summary>
        private void PopulateGrid( IEnumerable<String> targetValueArguments )
        {
            bool target = true;
            string linkTarget = null;

            foreach ( var argument in targetValueArguments )
            {
                if ( target == true )
                {
                    linkTarget = argument;
                }
                else
                {
                    AddGridPair( StripXL3Address( linkTarget ), StripXL3Address( argument ) );
                }

                target = !target;
            }
        }

		/// <summary>
		/// Chooses the editor type from the text: a range address first, then empty text or a pair
		/// of quotes as an empty string, then int, double and bool parses, and otherwise a literal
		/// string. For example 42 gives an int editor because int is tried before double, 4.5 gives
		/// a double editor and true gives a bool editor.
		/// </summary>
		public RangeViewModel GetFormulaStringVariable( Worksheet sourceWorksheet, String parsedArgument )
        {
            IVariable var = new StringVariable(parsedArgument);
	        RangeViewModel entry = null;

	        // if string is swappable range we'll get a range back from here
			if ( sourceWorksheet.EvaluateRangeAndDollaring(parsedArgument) != null)
            {
                entry = new RangeViewModel(_ctx, true);
                entry.CheckTypedAddress(parsedArgument);
            }
            else if ( string.IsNullOrEmpty( parsedArgument ) || parsedArgument == "\"\"")
            {
                var = new StringVariable( string.Empty );
                entry = new StringRangeViewModel( _ctx, var, true, null, false );
			}
            else if ( int.TryParse( parsedArgument, out int intCell ) )
            {
                var = new IntVariable( intCell );
                entry = new IntRangeViewModel( _ctx, var, true, null, false );
            }
            else if ( double.TryParse( parsedArgument, out var doubleCell ) )
            {
                var = new DoubleVariable( doubleCell );
                entry = new DoubleRangeViewModel( _ctx, var, true, null, false );
            }
            else if ( bool.TryParse( parsedArgument, out bool boolCell ) )
            {
				var = new BoolVariable( boolCell );
                entry = new BoolRangeViewModel( _ctx, var, true, null, false, null, null );
            }
            else
            {
                entry = new StringRangeViewModel( _ctx, var, true, null, false );
            }
	        
            return entry;
        }

        public void AddGridPair( String target, String value )
        {
            // Rows missing either side are ignored.
            if ( String.IsNullOrEmpty( target ) || String.IsNullOrEmpty( value ) )
                return;

            var link = new Link( _ctx );

			// Cell addresses are resolved against the active sheet of the edited cell's workbook.
			link.TargetCell = GetFormulaStringVariable( Formula.Workbook.ActiveWorksheet, target );
			link.TargetCell.PropertyChanged += Cell_PropertyChanged;
			link.ValueCell = GetFormulaStringVariable( Formula.Workbook.ActiveWorksheet, value );
			link.ValueCell.PropertyChanged += Cell_PropertyChanged;

            Links.Add( link );
        }

        private void SetupForExistingFormula()
        {
            // Only the XL3Link and TGKLink prefixes are recognised, ignoring case; any other
            // formula passes an empty function name to the parser, and a null result leaves the
            // fields untouched.
            string formula = Formula.Range.Formula;
			SpreadsheetCommon spreadSheetCommon = new SpreadsheetCommon(System.Threading.Thread.CurrentThread.CurrentCulture);
            string linkType = "";
			if(Formula.Range.Formula.StartsWith("=XL3Link(", StringComparison.InvariantCultureIgnoreCase))
            {
                linkType = "XL3Link";
			}
			else if(formula.StartsWith("=TGKLink(", StringComparison.InvariantCultureIgnoreCase))
			{
			    linkType = "TGKLink";
			}

			string[] args = spreadSheetCommon.ParseFormulaArguments(formula, linkType);

			if (args == null)
				return;

			// Argument layout: target, friendly name, numeric link type, then target/value pairs
			// from the fourth argument on.
			LinkTargetRange.Value = StripXL3Address( args[0] );

			if( args.Length > 1 )
				LinkFriendlyNameRange.Value = StripXL3Address( args[1] );

			// A type argument that is not numeric keeps the current link type.
			if (args.Length >= 3 && Int32.TryParse(args[2], out int linkTypeValue))
			{
			    LinkType = (LinkType)linkTypeValue;
				SelectedLinkType = EnumViewModelHelper.SetSelectedItem(LinkTypes, LinkType);
			}

			if (args.Length >= 4)
			{
			    PopulateGrid(args.Skip(3));
			}
		}

		/// <summary>
		/// Unwraps an XL3Address(...) argument to its inner text and peels any number of
		/// surrounding parentheses; for example XL3Address((Sheet1!$A$1)) becomes Sheet1!$A$1.
		/// Other text is only trimmed, and null stays null.
		/// </summary>
		private String StripXL3Address(String argument)
        {
            if (argument == null)
                return null;

            argument = argument.Trim();

            if (argument.StartsWith( "XL3Address", StringComparison.CurrentCultureIgnoreCase))
            {
                argument = argument.Remove(0, 10).Trim();

                while (argument.StartsWith("(") && argument.EndsWith(")"))
                {
                    argument = argument.Substring(1, argument.Length - 2).Trim();
                }
            }

            return argument;
        }

        private void ClearEmptyLinkRow()
        {
            // Only a lone row with no target range counts as the placeholder; once rows hold data
            // nothing is cleared.
            if (Links.Count == 1 && Links[0].TargetCell.Range == null )
            {
                Links.Clear();
            }
        }

        private void AddEmptyLinkRowForInput()
        {
            if( Links.Count < MAXROWS)
            {
				var link = new Link( _ctx );
				link.TargetCell.PropertyChanged += Cell_PropertyChanged;
				link.ValueCell.PropertyChanged += Cell_PropertyChanged;

				Links.Add(link);
            }
        }

        void Cell_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            EnsureRangePairs();
        }

        /// <summary>
        /// Makes two checks in one loop: add stays true only if every row has a target address and
        /// a value (a range or text), and removeList gathers rows where both sides are blank. If
        /// every row is complete, a new blank row is appended within MAXROWS and nothing is
        /// removed.
        /// </summary>
        private void EnsureRangePairs()
        {
            bool add = true;
            var removeList = new List<int>();
            int i = 0;
            foreach( var link in Links )
            {
				if ( link.TargetCell.Range == null ||
					 string.IsNullOrEmpty( link.TargetCell.Range.AddressForFormula ) ||
					 ( link.ValueCell.Range == null && string.IsNullOrEmpty( link.ValueCell.Value ) ) )
                {
                    add = false;
                }

				if( (link.TargetCell.Range == null || string.IsNullOrEmpty( link.TargetCell.Range.AddressForFormula )) &&
					(link.ValueCell.Range == null || string.IsNullOrEmpty( link.ValueCell.StringValue )) )
                {
                    removeList.Add( i );
                }

                i++;
            }

            if ( add )
            {
                AddEmptyLinkRowForInput();
                return;
            }

            if ( Links.Count > 1)
            {
                // Removing from the highest index down keeps the remaining indices valid; the last
                // row is skipped so a blank input row survives.
                removeList.Reverse();

                foreach( int index in removeList )
                {
                    if(index < Links.Count - 1)
                    {
                        Links.RemoveAt( index );
                    }
                }
            }
        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // Order matters: GetFormula reads UpdatePairs and LinkType, so both are refreshed
            // before it runs.
            TargetRangeAddress = LinkTargetRange.GetVariable();
            FriendlyNameAddress = LinkFriendlyNameRange.GetVariable();

            UpdatePairs = GetUpdatePairs();
            if( SelectedLinkType != null )
                LinkType = SelectedLinkType.Value;

            LinkFormula = GetFormula();

			Range useRange = Formula.Range;
            // Writing the formula replaces whatever the cell held before.
            useRange.Formula = LinkFormula;

            useRange.Worksheet.Workbook.CreateHiddenSheet("@@TALMEVIODEFS@@");
        }

        public String LinkFormula { get; private set; }
        private String GetFormula()
        {
            // A picked target range is written as an absolute, sheet-qualified XL3Address, and
            // otherwise the typed text is used as is. The friendly name uses an absolute address
            // when UseRange is set, but without the XL3Address wrapper.
            String linkTarget = LinkTargetRange.Value;

            if ( LinkTargetRange.Range != null )
            {
                linkTarget = GetXL3AddressFormula( LinkTargetRange.Range.GetAddressForFormula( blnColumnAbsolute: true, blnRowAbsolute: true, blnIncludeSheetName: true, refStyle: ReferenceStyles.A1 ) );
            }

            String friendlyName = LinkFriendlyNameRange.Value;
            if (LinkFriendlyNameRange.UseRange)
            {
                friendlyName = LinkFriendlyNameRange.Range.GetAddressForFormula(blnColumnAbsolute: true, blnRowAbsolute: true, blnIncludeSheetName: true, refStyle: ReferenceStyles.A1);
            }

            var args = new List<String>
            {
                linkTarget,
                friendlyName,
				((int)LinkType).ToString()
            };

            // Each pair adds a wrapped target address and the value with its leading '=' removed;
            // for example target =B2 and value =C3 give XL3Address(B2) and C3.
            foreach ( var pair in UpdatePairs )
            {
                args.Add( GetXL3AddressFormula( pair.Key ) );
                args.Add( pair.Value.TrimStart( '=' ) );
            }


            return "=XL3Link(" + args.Join(",") + ")";
        }

        /// <summary>
        /// Empty input yields an empty string and a quoted literal is returned unchanged, so only
        /// addresses get the XL3Address wrapper.
        /// </summary>
        private String GetXL3AddressFormula( String address )
        {
            if ( String.IsNullOrEmpty( address ) )
                return String.Empty;

            if( address[ 0 ] == '\"' && address[ address.Length - 1 ] == '\"')
            {
                return address;
            }

            return "XL3Address(" + address.TrimStart( '=' ) + ")";
        }

        private List<KeyValuePair<String, String>> GetUpdatePairs()
        {
            var pairs = new List<KeyValuePair<String, String>>();

            foreach ( var link in Links )
            {
                var target = GetLinkCellValue( link.TargetCell );
                var value = GetLinkCellValue( link.ValueCell );
				// Only rows with both sides non-empty become pairs, which keeps the trailing blank
				// row out of the formula.
				if ( !String.IsNullOrEmpty( target ) && !String.IsNullOrEmpty( value ) )
                    pairs.Add( new KeyValuePair<String, String>(target, value) );
            }

            return pairs;
        }

        private String GetLinkCellValue(RangeViewModel cell)
        {
            var value = "";
            // An unbound cell gives its typed value, and a string literal that is not a formula is
            // wrapped in double quotes unless it already starts with one, so abc becomes "abc". A
            // cell bound to a range gives that range's formula address instead.
            var stringValue = cell.IsStringVariable ? cell.StringValue : cell.Value;

			if( cell.Range == null )
            {
                if ( cell.IsStringVariable && !cell.IsFormula && !stringValue.StartsWith( "\"" ) )
                {
                    stringValue = "\"" + stringValue + "\"";
                }

                value = stringValue;
            }
            else
            {
                value = cell.Range.AddressForFormula;
            }

            return value;
        }

        private String GetLinkTypeParameter()
        {
            return ((int)SelectedLinkType.Value).ToString(CultureInfo.InvariantCulture);
        }
        
        public ObservableCollection<Link> Links { get; set; }
    }
}
