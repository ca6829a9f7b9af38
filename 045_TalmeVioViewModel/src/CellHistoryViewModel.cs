using System;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Loads the change history for one cell tuple; SetOlapContext must run before either
    /// GetHistory overload.
    /// </summary>
    public class CellHistoryViewModel : ViewModelBase
    {
        #region Constructors
        
        public CellHistoryViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            
        }
        
        #endregion Constructors
        
        #region Properties

        public override string HelpUrl => "https://help.vendor.example/history-1af91b89-11bb-4c58-9ca6-cbe7ca8a9275";

        /// <summary>
        /// The connection the class is using to get history for - this needs to be set
        /// </summary>
        protected Connection Connection { get; private set; }

        /// <summary>
        /// The tuple the class is using to get history for - this needs to be set
        /// </summary>
        protected string[] Tuple { get; private set; }

        /// <summary>
        /// The captions of the tuple members
        /// </summary>
        public string[] TupleCaptions { get; private set; }

        /// <summary>
        /// The <see cref="CellHistory">cells history</see>
        /// </summary>
        public CellHistory History { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Sets the connection and tuple for the instance
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tuple"></param>
        public void SetOlapContext(Connection conn, string[] tuple)
        {
            Connection = conn;
            Tuple = tuple;

            // One caption per tuple member, in tuple order; a member the cube doesn't know may
            // make this throw.
            TupleCaptions = tuple.Select(t => DataEngine.GetMemberProp(conn, t, "MEMBER_CAPTION")).ToArray();
        }

        /// <summary>
        /// Gets the history for the specified timespan
        /// </summary>
        /// <param name="duration">The timespan to retrieve</param>
        public void GetHistory(TimeSpan duration)
        {
            // Without SetOlapContext, Connection and Tuple are still null when passed here.
            History = DataEngine.GetCellHistory(Connection, Tuple, duration);
        }

        /// <summary>
        /// Gets the history for the specified range
        /// </summary>
        /// <param name="from">The from date to retrieve</param>
        /// <param name="to">The to date to retrieve</param>
        public void GetHistory(DateTimeOffset from, DateTimeOffset to)
        {
            // The result replaces History, but no change notice is raised, so a bound view won't
            // refresh by itself.
            History = DataEngine.GetCellHistory(Connection, Tuple, from, to);
        }

        #endregion Methods
    }
}
