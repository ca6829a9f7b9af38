using System.Windows;
using System.Windows.Controls;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
	/// <summary>
	/// Interaction logic for MemberSearchCriteria.xaml
	/// </summary>
	public partial class MemberSearchCriteria : UserControl
	{
		public MemberSearchCriteria()
		{
			// InitializeComponent loads the layout from the markup; named elements stay null until
			// it runs.
			InitializeComponent();
		}
	}
}
