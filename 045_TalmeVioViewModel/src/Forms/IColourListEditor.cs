/*
 * Declares a form that starts from an initial colour list with an optional maximum count and
 * exposes the resulting list through Colours.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IColourListEditor : IForm
	{
		void SetContext(List<System.Drawing.Color> initialColours, int? maximumColours);

		List<System.Drawing.Color> Colours { get; }
	}
}
