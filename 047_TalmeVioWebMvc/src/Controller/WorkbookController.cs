using System;
using TalmeVio.Model;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// Workbook controller for web books.
    /// </summary>
    public class WorkbookController : TalmeVio.Controller.WorkbookController
    {
        /// <summary>
        /// Initialise
        /// </summary>
        /// <param name="book"></param>
        public WorkbookController(Workbook book) : base(book)
        {

        }

        /// <summary>
        /// Initialise
        /// </summary>
        /// <param name="book"></param>
        /// <param name="de"></param>
        public WorkbookController(Workbook book, TalmeVio.Data.DataEngine de) : base(book, de)
        {

        }

        /// <summary>
        /// Remove invalid report objects, and the dependents that are no longer findable because they where removed from the Book.
        /// </summary>
        /// <returns>The list of objects removed as Guids</returns>
        public override HashSet<Guid> RemoveInvalidReportObjects()
        {
            var removed = base.RemoveInvalidReportObjects();

            // Ids are compared as strings because dependency entries store their ids as strings.
            var removedStrings = removed.Select(g => g.ToString()).ToHashSet();
            var wbook = (Mvc.Model.WebBook)_book;
            // Entries for removed objects are dropped first, and then links to them are removed
            // from the survivors, so no remaining entry points at a missing object.
            wbook.DependencyTree.RemoveAll(di => removedStrings.Contains(di.ID));
            foreach (var di in wbook.DependencyTree)
            {
                di.Ancestors.RemoveAll(anc => removedStrings.Contains(anc.ID));
                di.Descendants.RemoveAll(dsc => removedStrings.Contains(dsc.ID));

            }
            return removed;
        }
    }
}
