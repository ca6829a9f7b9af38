/*
 * Wires a renderer's combo and slicer change events to a workbook's controller for the life of one
 * helper. AttachRendererEventHelper builds the helper and attaches at once: the controller gets
 * the given context, and both renderer events forward to controller calls. Dispose detaches by
 * setting the context back to null and removing the handlers, so the renderer no longer holds a
 * reference to the helper.
 */
using System;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;

namespace TalmeVio.Web.Site
{
    using GC = System.GC;
    public class RendererEventHelper : IDisposable
    {
        public static RendererEventHelper AttachRendererEventHelper(MvcWorkbook workbook, IRenderer renderer, IContext context)
        {
            var rerh = new RendererEventHelper(workbook, renderer, context);
            rerh.AttachEventHandlers();
            return rerh;
        }

        private MvcWorkbook _workbook;
        private IRenderer _renderer;
        private IContext _context;

        private RendererEventHelper(MvcWorkbook workbook, IRenderer renderer, IContext context)
        {
            _workbook = workbook;
            _renderer = renderer;
            _context = context;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path detaches; with no finalizer here, the false path does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DetachEventHandlers();
            }
        }

        public void AttachEventHandlers()
        {
            // Assumes the controller is a WebBookController and the renderer an IRendererWS; other
            // types throw InvalidCastException.
            if (_workbook != null && _workbook.Controller != null)
                ((WebBookController)_workbook.Controller).Context = _context;

            if (_renderer != null)
            {
                ((IRendererWS)_renderer).ChangeComboSelection += new ChangeComboSelectionHandler(Renderer_ChangeComboSelection);
                ((IRendererWS)_renderer).ChangeDimensionSlicer += new ChangeDimensionSlicerHandler(Renderer_ChangeDimensionSlicer);
            }
        }

        public void DetachEventHandlers()
        {
            if (_workbook != null && _workbook.Controller != null)
                ((WebBookController)_workbook.Controller).Context = null;

            // Removal works with new delegate instances because delegates to the same method on
            // the same target compare equal.
            if (_renderer != null)
            {
                ((IRendererWS)_renderer).ChangeComboSelection -= new ChangeComboSelectionHandler(Renderer_ChangeComboSelection);
                ((IRendererWS)_renderer).ChangeDimensionSlicer -= new ChangeDimensionSlicerHandler(Renderer_ChangeDimensionSlicer);
            }
        }

        private void Renderer_ChangeComboSelection(WebComboBox combo, string Value)
        {
            _workbook.Controller.ComboBoxSetOutput(combo, Value);
        }

        private void Renderer_ChangeDimensionSlicer(DimensionSlicer slicer)
        {
            _workbook.Controller.DimensionSlicerChanged(slicer);
        }
    }
}
