/*
 * Edits a member lookup formula by parsing its text back into a hierarchy and a list of member
 * selections for the dialog. Init runs the base setup, stores the workbook and then parses the
 * formula. Parsing resolves the first argument to a hierarchy through EvaluateHierarchy and
 * SetDimension. Each later argument becomes either a range selection or a resolved member. Book is
 * set before parsing because a cell-bound hierarchy builds the formula controller from it.
 */
using System;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Controller;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.View;

namespace TalmeVio.ViewModel.ViewModels.Options
{
    public class InsertMemberLookupViewModel
        : InsertFormulaViewModel
    {
        /// <summary>
        /// Created lazily on the first cell-bound hierarchy and reused afterwards.
        /// </summary>
        FormulaController _formulaController;

        public override string HelpUrl
        {
            get
            {
                return @"https://help.docs.example/xl3member-39877565-a6b2-4d65-b764-59f58f0095dd";
            }
        }

        public InsertMemberLookupViewModel(ApplicationContext ctx) :
            base(ctx)
        {
        }

        public Workbook Book
        {
            get;
            private set;
        }

        public IVariable<string> HierarchyVariable
        {
            get; private set;
        }

        public Dimension Hierarchy
        {
            get;
            private set;
        }

        public bool InsertAsText
        {
            get;
            set;
        }

        public bool InsertSingleCell
        {
            get;
            set;
        }

        public bool InsertRight
        {
            get;
            set;
        }

        public void Init(Workbook book, TalmeVio.Data.ConnectionCollection connections, TalmeVio.Model.Range destinationAddress, int connectionId, string formula)
        {
            base.Init(connections, destinationAddress, connectionId);
            Book = book;
            SetHierarchyAndMemberSelections(formula);
        }

        /// <summary>
        /// Returns false when the resolved unique name equals the current hierarchy's, so callers
        /// can skip a reload. Otherwise it returns true and loads that hierarchy, or clears it when
        /// the name is empty. A null variable returns false if no hierarchy is set.
        /// </summary>
        public bool SetDimension(IVariable<string> hier)
        {
            HierarchyVariable = hier;

            string uniqueName = hier?.Value;

            StringRangeVariable rangeVariable = hier as StringRangeVariable;
            if (rangeVariable != null)
            {
                // We know formula controller is only required in this case, so it isn't initialized until we need it.
                if (_formulaController == null)
                {
                    _formulaController = new FormulaController(DataEngine, Book);
                }
                // For a cell-bound variable the name is read from the referenced cell rather than
                // from the variable's own value.
                uniqueName = _formulaController.GetHierarchyUniqueNameFromCell(Connection, rangeVariable.Range);
            }

            if (uniqueName == Hierarchy?.UniqueName)
                return false;

            if (!string.IsNullOrEmpty(uniqueName))
            {
                Hierarchy = _ctx.DataEngine.InitDimension(Connection, uniqueName);
            }
            else
            {
                Hierarchy = null;
            }

            return true;
        }

        public void SetHierarchyAndMemberSelections(string formula)
        {
            SpreadsheetCommon formulaParser = new SpreadsheetCommon(System.Globalization.CultureInfo.InvariantCulture);

            string formulaName = "XL3Member";     
            // Matching is case-sensitive on the lowercase prefix including the opening bracket;
            // any other text is parsed as XL3Member.
            if (formula.StartsWith("=xl3memberlookup("))
            {
                formulaName = "XL3MemberLookup";
            }
            else if (formula.StartsWith("=xl3flexmember("))
            {
                formulaName = "XL3FlexMember";
            }

            // Argument 1 is the hierarchy and arguments 2 onward are members; i is
            // post-incremented so each read moves on one, and the loop stops at the first empty
            // argument.
            int i = 2;
            string hier = formulaParser.ParseFormulaArgument(formula, formulaName, 1);
            string mem = formulaParser.ParseFormulaArgument(formula, formulaName, i++);

            EvaluateHierarchy(hier);
            if(Hierarchy != null)
            {
                // Existing selections are dropped so the parsed formula fully replaces them.
                Hierarchy.MemberSelections.Clear();
                while (!string.IsNullOrEmpty(mem))
                {
                    // A member argument that names a range becomes a range selection; otherwise
                    // its evaluated text is looked up as a member, and one that fails to resolve
                    // is skipped silently.
                    var r = FormulaDestination.Range.Worksheet.EvaluateRange(mem);
                    if (r != null)
                    {
                        Hierarchy.MemberSelections.Add(new MemberSelection(new RangeSelectionItem(r), MemberSelectionType.Include, 0));
                    }
                    else
                    {
                        mem = FormulaDestination.Range.Worksheet.EvaluateValue(mem.Trim()) as string;

                        Member m;
                        if (mem != null && _ctx.DataEngine.TryInitMember(Connection, mem, out m))
                        {
                            Hierarchy.MemberSelections.Add(new MemberSelection(m, MemberSelectionType.Include, 0));
                        }
                    }
                    mem = formulaParser.ParseFormulaArgument(formula, formulaName, i++);
                }
                // Example: a formula with two member arguments yields two selections and forces
                // single-cell insertion.
                if (Hierarchy.MemberSelections.Count > 1)
                {
                    InsertSingleCell = true;
                }
            }
        }

        private void EvaluateHierarchy(string hier)
        {
            if (!string.IsNullOrEmpty(hier))
            {
                // Surrounding quotes are stripped, so a quoted "[Product].[Category]" becomes
                // [Product].[Category]; the text is then tried as a range reference before being
                // used literally.
                if (hier.StartsWith("\"") && hier.EndsWith("\""))
                {
                    hier = hier.Substring(1, hier.Length - 2);
                }
                IVariable<string> variable = new StringVariable(hier);
                var r = FormulaDestination.Range.Worksheet.EvaluateRange(hier);
                if (r != null)
                {
                    variable = new StringRangeVariable(r);
                }
                SetDimension(variable);
            }

        }
    }
}
