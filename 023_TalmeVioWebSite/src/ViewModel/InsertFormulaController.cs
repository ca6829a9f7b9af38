/*
 * Answers the web client's "/initformulaform" request by reading the formula already in a
 * worksheet cell, choosing an insert-formula view model from the requested type and filling it
 * with the arguments the workbook's argument sniffer extracts. InitFormulaForm has to run first:
 * it stores the workbook in _book and sets ViewModel, which UpdateCellFormula later reads for the
 * destination cell and connection. For lookup formulas, GetLookupSlice parses the raw formula text
 * again and pairs hierarchy and member arguments, keeping quoted literals as strings and other
 * arguments as worksheet range references. UpdateCellFormula builds formulas from whichever lookup
 * model is set and returns the target cells and formulas as delimited lists.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static TalmeVio.Model.Workbook;
using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.ViewModel.ViewModels.Options;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.View.Formulae;
using TalmeVio.Collections;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel;

namespace TalmeVio.Web.Site.ViewModel
{
    public class InsertFormulaController : TalmeVio.ViewModel.VueControllers.InsertFormulaController
    {
        private ConnectionVueController _connCtrl;
        private HierarchyVueController _hierCtrl;
        /// <summary>
        /// Holds the workbook from the latest InitFormulaForm call and stays null until that
        /// request has run.
        /// </summary>
        private Mvc.Model.WebBook _book;

        /// <summary>
        /// The base receives null as its third argument; the connection and hierarchy controllers
        /// are kept here and handed to CreateControllers only after a view model has been chosen.
        /// </summary>
        public InsertFormulaController(ApplicationContext ctx, IVueController ctrl, ConnectionVueController connCtrl, HierarchyVueController hierCtrl) : base (ctx, ctrl, null)
        {
            _connCtrl = connCtrl;
            _hierCtrl = hierCtrl;

            Handlers.Add("/initformulaform", args => InitFormulaForm(args.parms));
        }

        /// <summary>
        /// InitFormulaForm initialises the form ReactInsertFormula when in web mode
        /// </summary>
        /// <param name="query">Query contains the cell coordinates of the formula (x, y) and the type of formula (type)</param>
        /// <returns>ok</returns>
        private string InitFormulaForm(Dictionary<string, string> query)
        {
            _book = (Mvc.Model.WebBook)_ctrl.GetWorkbook(query);

            int cellX = Convert.ToInt32(query["x"]);
            int cellY = Convert.ToInt32(query["y"]);

            // Cells is indexed row first and column second, so y comes before x; for example x=3
            // and y=5 reads the cell at row 5, column 3.
            Range sourceCell = _book.ActiveWorksheet.Cells[cellY, cellX];
            string type = query["type"];
            ArgumentSnifferInfo.FormulaSniffingTypes formulaType = default;

            int serverMethodId = 0;
            string hierarchyName = null, layout = null, dataSourceUniqueName = null, tableName = null, connId = null;
            string[] memberUniqueNames = null, columnNames, hierarchyNames;
            int? row = null, column = null;

            // Clearing ViewModel first means an unknown type, or a formula the sniffer rejects,
            // leaves it null and reaches the exception below instead of reusing the model from an
            // earlier request.
            ViewModel = null;

            switch (type)
            {
                case "M":
                    InsertMemberLookupViewModel _memberLookup = new InsertMemberLookupViewModel(dhl);

                    if (_book.ArgumentSniffer.EvaluateXL3MemberFormula(sourceCell, out formulaType,
                        out serverMethodId, out hierarchyName, out memberUniqueNames, out row, out column) == true)
                    {
                        _memberLookup.Init(_book, _book.Connections, sourceCell, serverMethodId, sourceCell.Formula);
                        ViewModel = _memberLookup;

                        // The hierarchy controller is pointed at the lookup's connection and
                        // hierarchy only when the sniffed formula named a hierarchy.
                        if (hierarchyName != null)
                        {
                            HierarchyViewModel _hierVM = new HierarchyViewModel
                            {
                                Connection = _memberLookup.Connection,
                                Hierarchy = _memberLookup.Hierarchy
                            };
                            _hierCtrl.SetHierarchy(_hierVM);
                        }
                    }
                    break;

                case "L":
                    InsertLookupViewModel _lookup = new InsertLookupViewModel(dhl);

                    if (_book.ArgumentSniffer.EvaluateXL3LookupArguments(sourceCell,
                        out serverMethodId, out hierarchyNames, out columnNames))
                    {
                        // The slice is rebuilt from the formula text rather than from the sniffed
                        // values alone, so that arguments written as cell references stay
                        // references.
                        Dictionary<IVariable<string>, IVariable<string>> slice = GetLookupSlice(sourceCell, hierarchyNames, columnNames);
                        _lookup.Init(_book.Connections, sourceCell, serverMethodId, false, new CubeSlice(slice));
                        ViewModel = _lookup;
                    }
                    break;

                case "P":
                    InsertMemberPropertyViewModel _propLookup = new InsertMemberPropertyViewModel(dhl);

                    if (_book.ArgumentSniffer.EvaluateXL3PropertyLookupFormula(sourceCell, out formulaType,
                        out serverMethodId, out tableName, out connId, out dataSourceUniqueName))
                    {
                        _propLookup.Init(_book.Connections, sourceCell, serverMethodId, tableName, connId, dataSourceUniqueName);
                        ViewModel = _propLookup;
                    }
                    break;

                case "MN":
                    InsertMemberNavigateViewModel _memNavigate = new InsertMemberNavigateViewModel(dhl);

                    if (_book.ArgumentSniffer.EvaluateXL3MemberNavigateFormula(sourceCell, out formulaType, out serverMethodId,
                            out tableName, out memberUniqueNames, out layout, out dataSourceUniqueName, out column) == true)
                    {
                        _memNavigate.Init(_book.Connections, sourceCell, serverMethodId, tableName, layout, dataSourceUniqueName, column);
                        ViewModel = _memNavigate;
                    }
                    break;
                    
                // Any other type value sets no view model and so ends in the exception below.
                default: break;
            }

            // ViewModel is the one set in the switch; if none was set the request fails with a
            // generic exception.
            if (ViewModel == null)
            {
                throw new Exception("Error initialising form");
            }
            else
            {
                // The hierarchy controller gets the chosen view model's connection before both
                // controllers are passed to CreateControllers.
                _hierCtrl.SetConnection(ViewModel.Connection);
                CreateControllers(_connCtrl, _hierCtrl);
            }

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Parse the formula for Name, Value arguments to get a slice
        /// </summary>
        /// <param name="sourceCell"></param>
        /// <param name="sniffedHiers"></param>
        /// <param name="sniffedMems"></param>
        /// <returns>dictionary of hier and names</returns>
        private Dictionary<IVariable<string>, IVariable<string>> GetLookupSlice(Range sourceCell, string[] sniffedHiers, string[] sniffedMems)
        {
            // The first parsed argument is not part of the hierarchy and member pairs, so only the
            // arguments after it are split.
            string[] args = new SpreadsheetCommon(System.Globalization.CultureInfo.CurrentCulture).ParseFormulaArguments(sourceCell.Formula, "XL3Lookup");
            GetHierarchyMemberArguments(args.Skip(1), out string[] hierarchyArguments, out string[] memberArguments);

            Dictionary<IVariable<string>, IVariable<string>> slice = new Dictionary<IVariable<string>, IVariable<string>>(memberArguments.Length);

            for (int i = 0; i < memberArguments.Length; i++)
            {
                // Construct hierarchy StringVariable
                IVariable<string> hierarchy;
                // Each argument takes one of three forms: empty or the literal "" gives an empty
                // string, a quoted literal takes the already unquoted sniffed value at the same
                // index, and anything else is evaluated as a range on the cell's worksheet.
                if (string.IsNullOrEmpty(hierarchyArguments[i]) || hierarchyArguments[i] == "\"\"")
                {
                    hierarchy = new StringVariable(string.Empty);
                }
                else if (hierarchyArguments[i].StartsWith("\""))
                {
                    // Unquote text from formula
                    hierarchy = new StringVariable(sniffedHiers[i]);
                }
                else
                {
                    hierarchy = new StringRangeVariable(sourceCell.Worksheet.EvaluateRangeAndDollaring(hierarchyArguments[i]));
                }

                // Construct member StringVariable
                IVariable<string> member;
                // Members follow the same three cases as hierarchies, using the sniffed member
                // names for quoted literals.
                if (string.IsNullOrEmpty(memberArguments[i]) || memberArguments[i] == "\"\"")
                {
                    member = new StringVariable(string.Empty);
                }
                else if (memberArguments[i].StartsWith("\""))
                {
                    // Unquote text from formula
                    member = new StringVariable(sniffedMems[i]);
                }
                else
                {
                    member = new StringRangeVariable(sourceCell.Worksheet.EvaluateRangeAndDollaring(memberArguments[i]));
                }

                slice[hierarchy] = member;
            }

            return slice;
        }

        /// <summary>
        /// Split Hierachy Member Arguments, into an array of Hierarchies and arrays of Members
        /// E.g. 1, 2, 3, 4, -> [0] = 1, [1] = 3, [0] = 2, [1] = 4, ->
        /// </summary>
        /// <param name="hierMemArgs">An Enumerable list as in List,Eumerable etc</param>
        /// <param name="hierarchyArguments">as the passed byref output</param>
        /// <param name="memberArguments">as the passed byref output</param>
        private void GetHierarchyMemberArguments(IEnumerable<string> hierMemArgs, out string[] hierarchyArguments, out string[] memberArguments)
        {
            List<string> hierarchies = new List<string>();
            List<string> members = new List<string>();

            var counter = 0;
            // Arguments alternate between hierarchy and member; for example a, b, c, d, e gives
            // hierarchies a, c, e and members b, d.
            foreach (string arg in hierMemArgs)
            {
                //burst in half alternate add hier/member
                if (counter % 2 == 0)
                {
                    hierarchies.Add(arg);
                }
                else
                {
                    members.Add(arg);
                }

                counter++;
            }

            // With an odd argument count the last hierarchy has no member, so an empty one is
            // added; in the example above members become b, d and an empty string, which lets
            // GetLookupSlice index both arrays with the same i.
            if (hierarchies.Count == members.Count + 1)
            {
                members.Add(string.Empty);
            }

            hierarchyArguments = hierarchies.ToArray();
            memberArguments = members.ToArray();
        }

        /// <summary>
        /// UpdateCellFormula builds the XL3 Formula and applies it to the Gembox sheet
        /// </summary>
        /// <returns>Formula to be updated in the calling InsertFormulaForm</returns>
        protected override string UpdateCellFormula()
        {
            // The destination comes from the view model set by InitFormulaForm, so this fails if
            // that request has not run.
            Range destination = ViewModel.FormulaDestination.Range;

            IEnumerable<string> formulae = null;
            bool insertHorizontal = false;

            // Only the first non-null model in this order is used; only the member lookup can
            // yield several formulas and choose to place them to the right.
            if (MemberLookup != null)
            {
                MemberLookupSerialiser serialiser = new MemberLookupSerialiser(dhl.DataEngine, ViewModel.Connection);
                formulae = serialiser.GenerateMemberFormulae(MemberLookup.Hierarchy.UniqueName, MemberLookup.Hierarchy.MemberSelections,
                    MemberLookup.InsertAsText, MemberLookup.InsertSingleCell, ArgumentSnifferInfo.FormulaSniffingTypes.XL3MemberLookup, null);
                insertHorizontal = MemberLookup.InsertRight;
            }
            else if (Lookup != null)
            {
                formulae = new List<string> { XL3LookupSerialiser.GenerateLookup(Lookup.Connection.Id, Lookup.Slice, Lookup.InsertWriteable) };
            }
            else if (PropertyLookup != null)
            {
                formulae = new List<string> { PropertyLookup.GeneratePropertyLookup() };
            }
            else if (MemberNavigate != null)
            {
                formulae = new List<string> { MemberNavigate.Formula };
            }
            List<int> destColumns = new List<int>();
            List<int> destRows = new List<int>();
            List<string> formulaeList = new List<string>();

            // If no model is set, formulae stays null and the three lists below are returned
            // empty.
            if (formulae != null)
            {
                foreach (string fmla in formulae)
                {
                    destColumns.Add(destination.Column);
                    destRows.Add(destination.Row);
                    formulaeList.Add(fmla);

                    // Each formula gets the next cell along; starting at row 4, column 2 with
                    // three formulas placed downward gives rows 4, 5 and 6 in column 2.
                    if (insertHorizontal)
                    {
                        destination = destination.Offset(0, 1);
                    }
                    else
                    {
                        destination = destination.Offset(1, 0);
                    }
                }
            }

            // Each list becomes one string whose items are separated by the character with code 1;
            // items at the same position in the three strings describe the same cell, for example
            // rows "4", "5" and "6" joined by that character.
            return JsonConvert.SerializeObject(new
            {
                destColumns = string.Join(Convert.ToChar(1).ToString(), destColumns.ToArray()),
                destRows    = string.Join(Convert.ToChar(1).ToString(), destRows.ToArray()),
                destFormula = string.Join(Convert.ToChar(1).ToString(), formulaeList.ToArray())
            });
        }
    }
}
