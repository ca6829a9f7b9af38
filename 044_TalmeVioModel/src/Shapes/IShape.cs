namespace TalmeVio.Model.Shapes
{
    /// <summary>
    /// A shape on a sheet: its name, kind, position in points and the cells it covers.
    /// </summary>
    public interface IShape
    {
        string Name { get; set; }
        string AlternativeText { get; set; }
        Types Type { get; }
        float Left { get; set; }
        float Top { get; set; }
        float Width { get; set; }
        float Height { get; set; }
        bool Visible { get; set; }
        Range TopLeftCell { get; }
        Range BottomRightCell { get; }
        Range AssociatedRange { get; }
        void Delete();
    }
}
