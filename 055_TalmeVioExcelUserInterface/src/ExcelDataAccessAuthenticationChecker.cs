using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

using Microsoft.Office.Interop.Excel;

using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel.Utility;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.UserInterface
{
    /// <seealso cref="TalmeVio.ViewModel.Utility.DataAccessAuthenticationChecker" />
    public class ExcelDataAccessAuthenticationChecker : DataAccessAuthenticationChecker
    {
        private WorkbookSet _wbs;
        private Workbook _wb;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExcelDataAccessAuthenticationChecker"/> class.
        /// </summary>
        /// <param name="wbs">The WBS.</param>
        /// <param name="book">The book.</param>
        public ExcelDataAccessAuthenticationChecker( WorkbookSet wbs, Workbook book, WebAuthenticationCache cache ) : base( wbs.DataEngine, cache )
        {
            _wbs = wbs;
            _wb = book;
        }

        /// <summary>
        /// Specify whether Interactive sign in is possible.
        /// </summary>
        protected override bool CanUseInteractiveSignIn
        {
            get
            {
                try
                {
                    // FromThread returns null when no dispatcher has been created for this thread,
                    // which the check below treats as "cannot prompt".
                    Dispatcher dispatcher = Dispatcher.FromThread( Thread.CurrentThread );
                    XlCalculationState state = _wbs.Application.CalculationState;
                    // Both are required: the sign-in prompt needs a UI dispatcher on the current
                    // thread, and the calculation engine must be idle (xlDone) rather than
                    // mid-calculation.
                    bool canUse = dispatcher != null && state == XlCalculationState.xlDone;
                    if( !canUse )
                    {
                        TalmeVioLogger logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                        logger.Warning( "CanUseInteractiveSignIn found dispatcher {dispatcher}, calcState {calcState}.", dispatcher, state );
                    }
                    return canUse;
                }
                catch( Exception exc )
                {
                    TalmeVioLogger logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                    logger.Warning( exc, "Error in CanUseInteractiveSignIn." );
                    return false;
                }
            }
        }

        /// <summary>
        /// Add a token to a connection.
        /// </summary>
        /// <param name="conn">The conn.</param>
        /// <param name="token">The token.</param>
        protected override void SetupConnectionForNewToken( IConnection conn, string token )
        {
            // The base class sets up the given connection first; only the workbook's other web
            // OLAP connections get the token here.
            base.SetupConnectionForNewToken( conn, token );

            // Also, update other connections with the same token
            if( conn is Connection xlConn && xlConn.Type == ConnectionType.TalmeVioOlapOverHttp )
                foreach( var c in _wb.Connections.Where( x => x.Type == ConnectionType.TalmeVioOlapOverHttp && x.Id != conn.Id ) )
                    SetupConnection( c, token );
        }

        /// <summary>
        /// Re-add a cached a token to a connection.
        /// </summary>
        /// <param name="conn">The conn.</param>
        protected override void SetupConnectionForCachedToken( IConnection conn )
        {
            // The cached token is read back from the connection's XL3_SECURITYTOKEN property; if
            // that property is absent, no other connection is updated.
            base.SetupConnectionForCachedToken( conn );

            // Also, update other connections with the same token		
            if(
                conn is Connection xlConn &&
                xlConn.Type == ConnectionType.TalmeVioOlapOverHttp &&
                xlConn.Properties.TryGetValue( "XL3_SECURITYTOKEN", out var token ) )
                foreach( var c in _wb.Connections.Where( x => x.Type == ConnectionType.TalmeVioOlapOverHttp && x.Id != conn.Id ) )
                    SetupConnection( c, token );
        }
    }
}
