/*
 * Routes VBA-style financial and string calls to Microsoft.VisualBasic through a single static
 * slot. FrameworkVBFunctions forwards each call unchanged and casts the project's DueDate and
 * CompareMethod values to the library's enums. VBFunctions.Current holds the implementation used
 * process-wide: it starts as FrameworkVBFunctions and can be swapped at startup.
 */
using System;

namespace TalmeVio.Vba
{
    /// <summary>
    /// The .NET Framework implementation of VBFunctions, delegating to <c>Microsoft.VisualBasic</c>.
    /// </summary>
    public class FrameworkVBFunctions : IVBFunctions
    {
        public double DDB(double cost, double salvage, double life, double period, double factor) => Microsoft.VisualBasic.Financial.DDB(cost, salvage, life, period, factor);
        /// <summary>
        /// The enum cast goes by underlying numeric value, so each DueDate member here must have
        /// the same number as its Microsoft.VisualBasic counterpart, or FV would treat payment
        /// timing differently.
        /// </summary>
        public double FV(double rate, double nPer, double pmt, double pv, DueDate due) => Microsoft.VisualBasic.Financial.FV(rate, nPer, pmt, pv, (Microsoft.VisualBasic.DueDate)due);
        public double IPmt(double rate, double per, double nPer, double pv, double fv, DueDate due) => Microsoft.VisualBasic.Financial.IPmt(rate, per, nPer, pv, fv, (Microsoft.VisualBasic.DueDate)due);
        /// <summary>
        /// The library takes the array by ref, so this passes a ref to this method's own parameter
        /// variable; reassigning that reference inside the library would not change the caller's
        /// variable.
        /// </summary>
        public double IRR(double[] values, double guess) => Microsoft.VisualBasic.Financial.IRR(ref values, guess);
        public double MIRR(double[] values, double financeRate, double reinvestRate) => Microsoft.VisualBasic.Financial.MIRR(ref values, financeRate, reinvestRate);
        public double NPer(double rate, double pmt, double pv, double fv, DueDate due) => Microsoft.VisualBasic.Financial.NPer(rate, pmt, pv, fv, (Microsoft.VisualBasic.DueDate)due);
        public double NPV(double rate, double[] values) => Microsoft.VisualBasic.Financial.NPV(rate, ref values);
        public double Pmt(double rate, double nPer, double pv, double fv, DueDate due) => Microsoft.VisualBasic.Financial.Pmt(rate, nPer, pv, fv, (Microsoft.VisualBasic.DueDate)due);
        public double PPmt(double rate, double per, double nPer, double pv, double fv, DueDate due) => Microsoft.VisualBasic.Financial.PPmt(rate, per, nPer, pv, fv, (Microsoft.VisualBasic.DueDate)due);
        public double PV(double rate, double nPer, double pmt, double fv, DueDate due) => Microsoft.VisualBasic.Financial.PV(rate, nPer, pmt, fv, (Microsoft.VisualBasic.DueDate)due);
        public double Rate(double nPer, double pmt, double pv, double fv, DueDate due, double guess) => Microsoft.VisualBasic.Financial.Rate(nPer, pmt, pv, fv, (Microsoft.VisualBasic.DueDate)due, guess);
        public double SLN(double cost, double salvage, double life) => Microsoft.VisualBasic.Financial.SLN(cost, salvage, life);
        public double SYD(double cost, double salvage, double life, double period) => Microsoft.VisualBasic.Financial.SYD(cost, salvage, life, period);
        /// <summary>
        /// CompareMethod is converted the same way as DueDate, by numeric value, so both enums must
        /// keep matching numbers.
        /// </summary>
        public string Replace(string expression, string find, string replacement, int start, int count, CompareMethod compare)
            => Microsoft.VisualBasic.Strings.Replace(expression, find, replacement, start, count, (Microsoft.VisualBasic.CompareMethod)compare);
    }

    /// <summary>
    /// Static slot for whichever <see cref="IVBFunctions"/> implementation should be used.
    /// Defaults to <see cref="FrameworkVBFunctions"/>.
    /// </summary>
    public static class VBFunctions
    {
        /// <summary>
        /// Set in the static initializer and shared by every caller; the setter swaps it for all
        /// later calls without any locking.
        /// </summary>
        private static IVBFunctions _current = new FrameworkVBFunctions();

        /// <summary>
        /// The current <see cref="IVBFunctions"/> implementation.
        /// </summary>
        public static IVBFunctions Current
        {
            // The initializer is non-null, so this throws only after Current has been set to null.
            get => _current ?? throw new InvalidOperationException("No VBA function implementation is registered. Set TalmeVio.Vba.VBFunctions.Current at startup, e.g. to TalmeVio.Api.Core.Vba.NetVBFunctions on .NET 10.");
            set => _current = value;
        }
    }
}
