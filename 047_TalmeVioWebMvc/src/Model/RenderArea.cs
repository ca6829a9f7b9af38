/*
 * Immutable value grouping a worksheet, a range string, a width, a height and a zoom level, all
 * fixed by the constructor and read back through get-only properties.
 */
using System;
using SpreadsheetGear;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// As a struct with readonly fields, each copy carries its own five values and none can be
    /// changed after construction.
    /// </summary>
    public struct RenderArea
    {
        private readonly IWorksheet m_Sheet;
        private readonly string m_Range;
        private readonly float m_Width;
        private readonly float m_Height;
        private readonly int m_Zoom;

        public RenderArea(IWorksheet Sheet, string Range, float Width, float Height, int Zoom)
        {
            m_Sheet = Sheet;
            m_Range = Range;
            m_Width = Width;
            m_Height = Height;
            m_Zoom = Zoom;
        }

        public IWorksheet Sheet => m_Sheet;

        public string Range => m_Range;

        public float Width => m_Width;

        public float Height => m_Height;

        public int Zoom => m_Zoom;
    }
}
