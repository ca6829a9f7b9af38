namespace TalmeVio.Web.Extensions.Functions
{
	using TalmeVio.Extensions;

	/// <summary>
	/// This interface is used to pass function arguments from host to extension and back.
	/// </summary>
	public interface IArguments
	{
		/// <summary>
		/// Indicates a number of arguments passed to a function.
		/// </summary>
		int Count { get; }

		/// <summary>
		/// Name of the function currently evaluated.
		/// </summary>
		string CurrentFunctionName { get; }

		/// <summary>
		/// Formula containing the function currently evaluated.
		/// </summary>
		/// <remarks>Only supported in the Windows version</remarks>
		string CurrentFormula { get; }

		/// <summary>
		/// Value of the argument passed to a function
		/// </summary>
		IValue this[int index] { get; }

		/// <summary>
		/// Retrieves string value of an argument.
		/// </summary>
		string GetText(int index);

		/// <summary>
		/// Retrieves numeric value of an argument.
		/// </summary>
		double GetNumber(int index);

		/// <summary>
		/// Retrieves logical value of an argument.
		/// </summary>
		bool GetLogical(int index);

		/// <summary>
		/// Returns the row and column counts of an array argument; use them to keep row and column
		/// in range for GetArrayValue.
		/// </summary>
		void GetArrayDimensions(int index, out int rows, out int columns);

		/// <summary>
		/// Reads one element of an array argument at the given row and column.
		/// </summary>
		IValue GetArrayValue(int index, int row, int column);

		/// <summary>
		/// Indicates whether caller processes arguments by referring to cell-based range.
		/// </summary>
		/// <returns>Returns <c>true</c> if there is cell-based range available. The function must not cache returned values of row and column.</returns>
		bool GetArrayFormulaInfo(ref int row1, ref int col1, ref int row2, ref int col2);

		/// <summary>
		/// Current column of the cell that evaluates the current function.
		/// </summary>
		/// <remarks>Only supported in the Windows version.</remarks>
		int CurrentColumn { get; }

		/// <summary>
		/// Current row of the cell that evaluates the current function.
		/// </summary>
		/// <remarks>Only supported in the Windows version.</remarks>
		int CurrentRow { get; }

		/// <summary>
		/// Worksheet that contains the cell that evaluates the current function.
		/// </summary>
		/// <remarks>Only supported in the Windows version.</remarks>
		IWorksheet CurrentWorksheet { get; }

		/// <summary>
		/// Clears an error state held for the current evaluation.
		/// </summary>
		void ClearError();

		/// <summary>
		/// Registers a function to be evaluated in the second pass.
		/// </summary>
		/// <remarks>Only supported in the Windows version.</remarks>
		void RegisterTwoPassFunction();
	}
}
