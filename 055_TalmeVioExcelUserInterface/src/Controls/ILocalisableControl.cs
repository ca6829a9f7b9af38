/*
 * Internal one-method contract; LocaliseControl takes no arguments and returns nothing.
 */
namespace TalmeVio.Excel.UserInterface.Controls
{
    internal interface ILocalisableControl
    {
        void LocaliseControl();
    }
}
