// Stands in for SpreadsheetGear.Shapes: the shape interfaces the web renderers read (only the members they call).
using System.Collections;

namespace SpreadsheetGear.Shapes
{
    public interface IShapes : IEnumerable
    {
        int Count { get; }
        IShape this[int index] { get; }
        IShape this[string name] { get; }
        IShape AddPicture(byte[] picture, double left, double top, double width, double height);
        IShape AddChart(double left, double top, double width, double height);
    }

    public interface IShape
    {
        IRange BottomRightCell { get; }
        Charts.IChart Chart { get; }
        void Delete();
        IFillFormat Fill { get; }
        bool HasChart { get; }
        double Height { get; set; }
        double Left { get; set; }
        ILineFormat Line { get; }
        string Name { get; set; }
        IPictureFormat PictureFormat { get; }
        Placement Placement { get; set; }
        ISheet Sheet { get; }
        double Top { get; set; }
        IRange TopLeftCell { get; }
        ShapeType Type { get; }
        bool Visible { get; set; }
        double Width { get; set; }
        ITextFrame TextFrame { get; }
        bool PrintObject { get; set; }
    }

    public interface ITextFrame
    {
        ICharacters Characters { get; }
        bool AutoSize { get; set; }
        ICharacters GetCharacters(int start, int length);
    }

    /// <summary>
    /// Declares no members in this stub, so code built against it can only pass the object along.
    /// SpreadsheetGear's interface does declare members.
    /// </summary>
    public interface IPictureFormat
    {
    }

    public interface IColorFormat
    {
        Color RGB { get; set; }
        bool RGBDefined { get; }
    }

    public interface IFillFormat
    {
        IColorFormat BackColor { get; }
        IColorFormat ForeColor { get; }
        bool Visible { get; set; }
        FillType Type { get; }
        void Solid();
        double Transparency { get; set; }
        bool VisibleDefined { get; }
        bool TypeDefined { get; }
    }

    public interface ILineFormat
    {
        IColorFormat BackColor { get; }
        IColorFormat ForeColor { get; }
        bool Visible { get; set; }
        double Weight { get; set; }
        bool VisibleDefined { get; }
        LineDashStyle DashStyle { get; set; }
        double Transparency { get; set; }
    }
}
