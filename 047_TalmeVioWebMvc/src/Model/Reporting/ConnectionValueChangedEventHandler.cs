/*
 * Declares a handler delegate that takes a sender and ConnectionChosenEventArgs.
 */
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model.Reporting
{
    public delegate void ConnectionChosenEventHandler(object sender, ConnectionChosenEventArgs e);
}
