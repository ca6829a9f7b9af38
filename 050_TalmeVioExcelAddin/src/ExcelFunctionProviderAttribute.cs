using System;

namespace TalmeVio.Excel.Addin
{
    /// <summary>Marks a class (each part of the partial Functions class) that holds the add-in's worksheet functions.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ExcelFunctionProviderAttribute : Attribute
    {
    }
}
