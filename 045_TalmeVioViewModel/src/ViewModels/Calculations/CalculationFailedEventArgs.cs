/*
 * Carries the connection, the session calculation and an optional id of a calculation that failed,
 * so handlers can tell which one to report; all values are fixed at construction.
 */
using System;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels.Calculations {

  public class CalculationFailedEventArgs : EventArgs {
    public CalculationFailedEventArgs (Connection failedConnection, ISessionCalculation failedScript, Guid? id) {
      this.Connection = failedConnection;
      this.Calculation = failedScript;
      this.Id = id;
    }

    public Connection Connection { get; private set; }
    public ISessionCalculation Calculation { get; private set; }
    public Guid? Id { get; private set; }
  }
}
