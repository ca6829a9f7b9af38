/*
 * Internal one-method contract; ApplyProperties takes no arguments and returns nothing.
 */
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
    internal interface IBulkProperty
    {
        void ApplyProperties();
    }
}
