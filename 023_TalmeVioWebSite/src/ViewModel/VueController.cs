using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.ViewModel
{
    /// <summary>
    /// The site's Vue controller: finds the open workbook a request names by its "tabid" (the key of the
    /// session's open workbooks) and holds the request's extension context. It is the inner IVueController of
    /// the site's other Vue controllers, and the base of those that are no copy of a view-model controller.
    /// </summary>
    public class VueController : TalmeVio.ViewModel.VueControllers.VueController, IVueController
    {
        private readonly DisposableObjectDictionary<MvcWorkbook> _openWorkbooks;

        public VueController(ApplicationContext ctx, DisposableObjectDictionary<MvcWorkbook> openWorkbooks) : base(ctx, null)
        {
            _openWorkbooks = openWorkbooks;
            _ctrl = this;
        }

        protected VueController(ApplicationContext ctx, IVueController ctrl) : base(ctx, ctrl)
        {
        }

        /// <summary>
        /// The extension context of the request being handled.
        /// </summary>
        public new IExtensionContext Context { get; set; }

        /// <summary>
        /// The open workbook whose tab id the query's "tabid" gives; null when there is none.
        /// </summary>
        public MvcWorkbook GetMvcbook(Dictionary<string, string> query)
        {
            if (_openWorkbooks == null || query == null || !query.TryGetValue("tabid", out string tabId) || !Guid.TryParse(tabId, out Guid id))
                return null;
            return _openWorkbooks.TryGetValue(id, out MvcWorkbook book) ? book : null;
        }

        public TalmeVio.Model.Workbook GetWorkbook(Dictionary<string, string> query) => GetMvcbook(query)?.Book;

        /// <summary>
        /// The tab id under which the book is open.
        /// </summary>
        public string GetBookGuid(TalmeVio.Model.Workbook book) =>
            _openWorkbooks?.FirstOrDefault(t => t.Value.Book == book).Key.ToString();

        public void ShowExceptionMessage(Exception ex, string caller)
        {
            dhl.Logger.Error(ex, "Error in " + caller);
        }
    }
}
