using System;
using System.Windows.Forms;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// A dialog of the add-in shown through a form of the view-model layer (T, from the DI container): Configure sets
	/// it up, Accept reads it back after OK. Owned by Excel's window unless another owner is given.
	/// </summary>
	public abstract class VueFormHost<T> : IDisposable where T : IForm
	{
		protected IntPtr? Owner { get; set; }

		protected abstract void Configure(T form);

		protected virtual void Accept(T form)
		{
		}

		public DialogResult ShowDialog() => ShowDialog(null);

		public DialogResult ShowDialog(IWin32Window owner)
		{
			bool? ok = FormExtensions.ShowDialog<T>(Configure, Accept, owner?.Handle ?? Owner);
			return ok == true ? DialogResult.OK : DialogResult.Cancel;
		}

		public void Dispose()
		{
		}
	}
}
