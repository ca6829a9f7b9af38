/*
 * Declares a form whose input is a set of GemBox.Presentation VisualDrawing selections, passed in
 * through SetSelections.
 */
using System.Collections.Generic;

using GemBox.Presentation;

namespace TalmeVio.ViewModel.Forms
{
	public interface IAnnotatedItemEditor : IForm
	{
		void SetSelections(IEnumerable<VisualDrawing> selections);
	}
}
