/*
 * Command that opens a modal form of type TForm when run, letting the supplied delegate set up the
 * form first, and returns the dialog's result.
 */
using System;
using System.Windows;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class DialogCommand<TForm> : CommandBase
        where TForm : IForm
    {
        protected Action<TForm> _configure;

        internal DialogCommand(Action<TForm> configure)
            : base(null)
        {
            _configure = configure;

            _handler = () => ShowDialog();
            IsEnabled = true;
        }

        public virtual bool? ShowDialog()
        {
            return FormExtensions.ShowDialog<TForm>(frm => _configure(frm));
        }
    }
}
