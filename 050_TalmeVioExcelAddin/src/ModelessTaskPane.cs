using System.Linq;
using System.Windows.Forms;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// The add-in's modeless windows (task panes floated off Excel, designers and viewers shown without ShowDialog).
	/// </summary>
	internal static class ModelessTaskPane
	{
		/// <summary>Closes and disposes every modeless window still open, so none outlives the add-in when it shuts down.</summary>
		public static void Shutdown()
		{
			foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => !f.Modal).ToList())
			{
				form.Close();
				form.Dispose();
			}
		}
	}
}
