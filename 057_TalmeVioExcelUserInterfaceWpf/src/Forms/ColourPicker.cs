using System;
using System.Linq;
using TalmeVio.ViewModel.Forms;
using System.Windows;
using System.Drawing;

#if EXCELCUBED
	using TalmeVio.Excel.UserInterface.Wpf.ExcelViewModel;
#endif

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	public class ColourPicker : IColourPicker
	{
		public event EventHandler Closed;

		public void Close()
		{
			throw new NotSupportedException();
		}

		public void Hide()
		{
			throw new NotSupportedException();
		}

		public void Show()
		{
			throw new NotSupportedException();
		}

		public bool? ShowDialog()
		{
			var parentWindow = System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
			var result = (Color?)DependencyInjection.OnUiHookEvent(this, "ColourPicker", SelectedColour);

			if (parentWindow != null)
				parentWindow.Activate();

			if (result.HasValue)
			{
				SelectedColour = result.Value;
			}

			return result.HasValue;
		}

		public Color SelectedColour { get; set; }
	}
}
