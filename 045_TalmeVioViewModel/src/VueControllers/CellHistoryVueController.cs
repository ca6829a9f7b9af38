using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.VueControllers
{
  /// <summary>
  /// Serves the cell history page: the captions of the cell's tuple and the changes made to the
  /// cell, over the last days or between two dates.
  /// </summary>
  public class CellHistoryVueController : VueController
  {
    public CellHistoryVueController(ApplicationContext ctx, CellHistoryViewModel vm, IVueController ctrl) : base(ctx, ctrl) {
      ViewModel = vm;
      Handlers.Add("/gettuple", args => JsonConvert.SerializeObject(ViewModel.TupleCaptions));
      Handlers.Add("/gethistory", args => GetHistory(args.parms));
    }

    public CellHistoryViewModel ViewModel { get; private set; }

    /// <summary>
    /// "from" and "to" (ISO dates) pick a range; otherwise "days" (default 7) counts back from now.
    /// </summary>
    private string GetHistory(Dictionary<string, string> query) {
      if (query.TryGetValue("from", out string from) && query.TryGetValue("to", out string to))
        ViewModel.GetHistory(DateTimeOffset.Parse(from, CultureInfo.InvariantCulture), DateTimeOffset.Parse(to, CultureInfo.InvariantCulture));
      else
        ViewModel.GetHistory(TimeSpan.FromDays(query.TryGetValue("days", out string days) ? double.Parse(days, CultureInfo.InvariantCulture) : 7));

      var table = ViewModel.History?.History;
      return JsonConvert.SerializeObject(new {
        columns = table?.Columns.Cast<DataColumn>().Select(c => c.ColumnName),
        rows = table?.Rows.Cast<DataRow>().Select(r => r.ItemArray)
      });
    }
  }
}
