/*
 * Presents one repeater formula validation result for binding. The two cell addresses are
 * formatted from the result's cells, and the message joins localized texts for each flag set on
 * the result type. Replacing Result refreshes every bound property at once.
 */
using TalmeVio.Resources;
using TalmeVio.Controller;

namespace TalmeVio.ViewModel
{
    public class RepeaterFormulaValidationResultViewModel : ViewModelBase
    {
        /// <summary>
        /// Every getter reads this field directly, so it must hold a result before any property is
        /// bound.
        /// </summary>
        private RepeaterController.RepeaterFormulaValidationResult _res;

        public RepeaterFormulaValidationResultViewModel(RepeaterController.RepeaterFormulaValidationResult res)
        {
            _res = res;
        }

        public RepeaterController.RepeaterFormulaValidationResult Result
        {
            get
            {
                return _res;
            }
            // The setter stores the value and raises change notification for every property,
            // which the null name requests.
            set
            {
                _res = value;
                this.OnPropertyChanged(null); // All: Cell, ReferencedCell Message
            }
        }

        public string CellAddress
        {
            get
            {
                // Both address properties call GetAddress with the same three flags, so the two
                // cells are formatted alike.
                return _res.Cell.GetAddress(true, true, false);
            }
        }

        public string ReferencedCellAddress
        {
            get
            {
                return _res.ReferencedCell.GetAddress(true, true, false);
            }
        }

        public string Message
        {
            get
            {
                string retVal = "";
                string sep = "";
                // Flags are checked in a fixed order: failure, known error, warning. Each flag
                // that is set adds its text on a new line, so Failure plus Warning gives two lines
                // and no flags gives an empty string.
                foreach (var type in new[] { RepeaterController.RepeaterFormulaValidationResult.Types.Failure, RepeaterController.RepeaterFormulaValidationResult.Types.KnownError, RepeaterController.RepeaterFormulaValidationResult.Types.Warning })
                {
                    if (_res.Type.HasFlag(type))
                    {
                        // The resource key is the prefix plus the flag name, for example
                        // RepeaterFormulaValidationResult.Warning.
                        retVal += sep + TextResources.GetString("RepeaterFormulaValidationResult." + type.ToString()); 
                        sep = "\n";
                    }
                }
                return retVal;
            }
        }
    }
}
