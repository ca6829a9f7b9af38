/*
 * Exposes the shared cube-comment query executor in this namespace as an internal subclass that
 * adds no behaviour of its own and passes the query to the base constructor.
 */
namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries {
  using TalmeVio.Data;
  using TalmeVio.Data.Access;
  using TalmeVio.Data.AnalysisServices;
  using TalmeVio.SpreadsheetFunctions.Queries;
  using TalmeVio.SpreadsheetFunctions.QueryExecutors;
  using CubeCommentQuery = TalmeVio.SpreadsheetFunctions.Queries.CubeCommentQuery;

  internal class CubeCommentQueryExecutor : TalmeVio.SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor {
    #region Constructor

    internal CubeCommentQueryExecutor(CubeCommentQuery ccq) : base(ccq) {
    }

    #endregion
  }
}
