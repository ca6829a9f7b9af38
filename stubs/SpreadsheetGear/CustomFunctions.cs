// Stands in for SpreadsheetGear.CustomFunctions: the base class of worksheet functions that a workbook set registers,
// and the argument and result interfaces the engine passes to them.
namespace SpreadsheetGear.CustomFunctions
{
    /// <summary>Kind of a value; Variant lets a function return any kind (String and Any are the names some callers use).</summary>
    public enum ValueType { Variant = -1, Empty = 0, Number, Text, Logical, Error, String = Text, Any = Variant }

    /// <summary>Invariant functions give the same result for the same arguments; the engine recalculates every formula anyway.</summary>
    public enum Volatility { Invariant = 0, Volatile = 1, Unknown = 3, NonVolatile = Invariant, NotVolatile = Invariant }

    public interface IArguments
    {
        int Count { get; }
        IValue this[int index] { get; }
        string CurrentFunctionName { get; }
        string CurrentFormula { get; }
        int CurrentRow { get; }
        int CurrentColumn { get; }
        IWorksheet CurrentWorksheet { get; }
        string GetText(int index);
        double GetNumber(int index);
        bool GetLogical(int index);
        void GetArrayDimensions(int index, out int rows, out int columns);
        IValue GetArrayValue(int index, int row, int column);
        bool GetArrayFormulaInfo(ref int row1, ref int column1, ref int row2, ref int column2);
        void ClearError();
    }

    public interface IValue
    {
        ValueType Type { get; }
        bool IsEmpty { get; }
        bool IsText { get; }
        bool IsNumber { get; }
        bool IsLogical { get; }
        bool IsError { get; }
        string Text { get; set; }
        double Number { get; set; }
        bool Logical { get; set; }
        ValueError Error { get; set; }
        void SetEmpty();
        void SetArray(double[,] numbers);
        void SetArray(object[,] values);
    }

    /// <summary>A worksheet function: a formula that names it calls Evaluate with its arguments.</summary>
    public abstract class Function
    {
        protected Function(string name, Volatility volatility, ValueType returnType)
        {
            Name = name;
            Volatility = volatility;
            ReturnType = returnType;
        }

        public string Name { get; }
        public Volatility Volatility { get; }
        public ValueType ReturnType { get; }

        public abstract void Evaluate(IArguments arguments, IValue result);
    }
}
