/*
 * A variant of XL3DoWriteback registered as "XL3DoWriteback2". It changes only where arguments are
 * read: the initial value at 1, the new value at 2 and the connection at 3.
 */
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Client;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
  internal class XL3DoWriteback2 : XL3DoWriteback
  {
    protected override int InitialValueArgIdx =>  1;

    protected override int NewValueArgIdx => 2;

    protected override int ConnectionArgIdx => 3;

    internal XL3DoWriteback2(FunctionRuntime FuncRuntime, string Prefix)
      :base(FuncRuntime, Prefix, "XL3DoWriteback2")
    {
    }

  }
}
