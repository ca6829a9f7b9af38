namespace TalmeVio.Model.Shapes
{
    /// <summary>
    /// A chart embedded on a sheet: its chart, position and the cells it covers.
    /// </summary>
    public interface IChartObject
    {
        string Name { get; set; }
        IChart Chart { get; }
        double Top { get; set; }
        double Left { get; set; }
        double Height { get; set; }
        double Width { get; set; }
        Range TopLeftCell { get; }
        Range BottomRightCell { get; }
        Range AssociatedRange { get; }
        void Copy();
        void CopyPicture();
    }
}
