/*
 * Wraps an ADOMD.NET transaction behind IXmlaTransaction, forwarding connection, isolation level,
 * commit, rollback and disposal to the inner object.
 */
using System;
using System.Data;

using TalmeVio.Data.AnalysisServices.Xmla;

namespace TalmeVio.Data.PowerPivot.AdomdXmla
{
    internal class AdomdXmlaTransaction : IXmlaTransaction
    {
        internal Microsoft.AnalysisServices.AdomdClient.AdomdTransaction _txn;

        public AdomdXmlaTransaction(Microsoft.AnalysisServices.AdomdClient.AdomdTransaction txn) { _txn = txn; }
        public IDbConnection Connection => _txn.Connection;
        public IsolationLevel IsolationLevel => _txn.IsolationLevel;
        public void Commit()
        {
            _txn.Commit();
        }

        public void Rollback()
        {
            _txn.Rollback();
        }

        #region IDisposable Support

        bool disposedValue = false; // detects redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless, because only the first call reaches
            // the inner transaction.
            if (!disposedValue)
            {
                // With disposing false, only the flag is set and the inner transaction is left
                // untouched.
                if (disposing)
                {
                    _txn.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
