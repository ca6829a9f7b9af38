namespace TalmeVio.Web.Extensions.Functions
{
	/// <summary>
	/// Describes whether a function represents a constant value or should be recalculated during each function recalculation. 
	/// </summary>
	/// <remarks>Only supported in the Windows version.</remarks>
	public enum Volatility
	{
		/// <summary>
		/// Normal behavior of a function. Function will be evaluated once per cell with the same function instance and parameters.
		/// </summary>
		Invariant = 0,

		/// <summary>
		/// Function will be evaluated once per cell during every function recalculation.
		/// </summary>
		VolatileEveryRecalc = 1,

		/// <summary>
		/// Function will be evaluated once for every cell during every function recalculation. 
		/// </summary>
		VolatileEveryInstance = 2
	}

	/// <summary>
	/// A custom worksheet function registered through IWorkbookExtension.CreateFunctions.
	/// </summary>
	public interface IFunction
   {
      string Name { get; }

      /// <summary>
      /// Variant (-1) lets the function return any value type; the other types fix the result kind.
      /// </summary>
      ValueType ReturnType { get; }

      /// <summary>
      /// The result is written into the supplied IValue instead of being returned.
      /// </summary>
      void Evaluate(IArguments arguments, IValue result);

		/// <summary>
		/// Specifies how the function should be treated during function recalculation. 
		/// </summary>
		/// <remarks>Only supported in the Windows version.</remarks>
		Volatility Volatility { get; }
	}
}
