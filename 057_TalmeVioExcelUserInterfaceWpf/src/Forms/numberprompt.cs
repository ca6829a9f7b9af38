/*
 * Asks for a number without a window of its own: ShowDialog passes the current Number and Text to
 * a UI hook named NumberPrompt and treats a double reply as OK.
 */
using System;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    internal class NumberPrompt : INumberPrompt
    {
        public string Text { get; set; }
        public double Number { get; set; }
        public event EventHandler Closed;

        public void Close()
        {
        }

        public void Hide()
        {
        }

        public void Show()
        {
        }

        public bool? ShowDialog()
        {
            var response = DependencyInjection.OnUiHookEvent(this, "NumberPrompt", Number, Text);
         
            // Any reply that is not a double, including null, counts as a cancel and leaves Number
            // unchanged.
            if (response is double res)
            {
                Number = res;
                return true; //OK
            }
            return false;
        }


    }
}
