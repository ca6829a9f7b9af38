/*
 * Combines the viewport editor with IVueForm and adds an Init that takes an insertion Range, which
 * is then exposed as InsertAt.
 */
using System;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IVueViewportEditor : IViewportEditor, IVueForm
	{
		void Init(Viewport viewport, Range insertAt);
        Range InsertAt { get; }
    }
}
