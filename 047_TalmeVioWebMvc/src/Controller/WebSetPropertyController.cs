using TalmeVio.Model;
using System;
using TalmeVio.Data;
using TalmeVio.Controller;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// Controller for setting cube properties
    /// </summary>
    public class WebSetPropertyController : SetPropertyController
    {
        private Model.WebBook WebBook => (Model.WebBook)(Book);
        /// <summary>
        /// Initialise
        /// </summary>
        /// <param name="de">Data Engine</param>
        /// <param name="book">Book</param>
        public WebSetPropertyController(DataEngine de, Workbook book) : base(de, book)
        {
        }

        /// <summary>
        /// Set a range property
        /// </summary>
        /// <param name="getRng">Get the range</param>
        /// <param name="updateRng">Set the range</param>
        /// <returns></returns>
        protected override string SetRangeProperty(Func<Range> getRng, Action<Range> updateRng)
        {
            // This is so SQL Area's and other components set up post calc actions to ensure the cube has recalculated first
            // If the post calculate actions are executing, don't add any more (This doesn't happen in practice)
            if (WebBook.PostCalculateActions.Executing == false)
            {
                // The deferred action reports false and discards the base result, so no success or
                // failure message comes from the post-calculation run.
                bool PostCalcAction()
                {
                    // We don't want success/failure messages, just do the action
                    base.SetRangeProperty(getRng, updateRng);
                    return false;
                }

                // The range update runs only after the cube recalculates, so the returned text
                // reports a queued update and not its outcome.
                WebBook.PostCalculateActions.Add(PostCalcAction);
            }
            // This text is returned even when nothing is queued because post-calculate actions are
            // already executing.
            return "Range OK";
        }
    }
}
