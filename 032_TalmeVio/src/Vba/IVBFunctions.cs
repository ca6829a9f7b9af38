namespace TalmeVio.Vba
{
    /// <summary>
    /// When a payment falls due in each period; the values match Microsoft.VisualBasic.DueDate.
    /// </summary>
    public enum DueDate
    {
        EndOfPeriod = 0,
        BegOfPeriod = 1
    }

    /// <summary>
    /// How strings are compared; the values match Microsoft.VisualBasic.CompareMethod.
    /// </summary>
    public enum CompareMethod
    {
        Binary = 0,
        Text = 1
    }

    /// <summary>
    /// The VBA financial and string functions that MDX calculations may call, so that each
    /// platform can supply its own implementation.
    /// </summary>
    public interface IVBFunctions
    {
        double DDB(double cost, double salvage, double life, double period, double factor);
        double FV(double rate, double nPer, double pmt, double pv, DueDate due);
        double IPmt(double rate, double per, double nPer, double pv, double fv, DueDate due);
        double IRR(double[] values, double guess);
        double MIRR(double[] values, double financeRate, double reinvestRate);
        double NPer(double rate, double pmt, double pv, double fv, DueDate due);
        double NPV(double rate, double[] values);
        double Pmt(double rate, double nPer, double pv, double fv, DueDate due);
        double PPmt(double rate, double per, double nPer, double pv, double fv, DueDate due);
        double PV(double rate, double nPer, double pmt, double fv, DueDate due);
        double Rate(double nPer, double pmt, double pv, double fv, DueDate due, double guess);
        double SLN(double cost, double salvage, double life);
        double SYD(double cost, double salvage, double life, double period);
        string Replace(string expression, string find, string replacement, int start, int count, CompareMethod compare);
    }
}
