/*
 * Concrete view model for one set function in a tree, whose children the base class builds from
 * the function's own SetFunctions collection. It refuses member sets as drop payloads. For a
 * dragged function, it forces a center drop whenever this item lies beneath that function. It also
 * opens the function editor dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels
{
    public class SetFunctionViewModel : SetFunctionViewModelBaseClass<SetFunctionViewModel>, ISetFunctionViewModel
    {

        public override string HelpUrl { get => "https://help.example/advanced-ranking-sorting-and-filtering-hierarchy-mode-00b3bd47-2876-4df5-8a68-d045c02a8db2"; }

        public SetFunctionViewModel(ApplicationContext ctx, SetFunction func, IList<SetFunctionViewModel> parentCollection, Report rep, Dimension dim, View.DataView.ReportContext repContext = null) : base(ctx, func, func.SetFunctions, parentCollection, rep, dim, repContext)
        {

        }

        protected override bool CanDropOn(MemberSetViewModel set)
        {
            return false;
        }

        protected override bool CanDropOn(SetFunctionViewModel set)
        {
            //we cannot drop dependant functions on children - only independant ones, to prevent infinite loops
            if (set.AllChildren.Contains(this))
            {
                // Center sends OnDroppedOn to the swap methods for related items, instead of a
                // left, right or bottom move into the dragged item's own subtree.
                EdgeDropLocation = EdgeDropLocationType.Center;
            }
            else
            {
                // Otherwise the location previewed during hover is used unchanged.
                EdgeDropLocation = this.EdgeDropLocationPreview;
            }

            return true;
        }

        public static bool ShowForm(SetFunction m, Dimension dim, Report rep, TalmeVio.View.DataView.ReportContext repContext = null)
        {
            // The editor is configured through the callback before it opens; a null result counts
            // as cancel, so only an explicit true reports an accepted edit.
            bool? ret = FormExtensions.ShowDialog<ISetFunctionEditor>(f =>
                        {
                            f.SetFunction = m;
                            f.Dimension = dim;
                            f.Report = rep;
                            f.ReportContext = repContext;
                        });

            return ret.GetValueOrDefault();
        }
    }
}
