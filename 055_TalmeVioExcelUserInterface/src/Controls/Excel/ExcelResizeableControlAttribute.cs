using System;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// Marks a control that is placed on a worksheet; DefaultSize ("width, height" in points) is its size when first inserted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ExcelResizeableControlAttribute : Attribute
    {
        public string DefaultSize { get; set; }
    }
}
