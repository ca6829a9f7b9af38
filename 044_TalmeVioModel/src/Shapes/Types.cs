namespace TalmeVio.Model.Shapes
{
    /// <summary>
    /// Kinds of shape on a sheet. The spreadsheet kinds keep the Office shape type numbers; Image and
    /// UserControl are the project's own floating objects.
    /// </summary>
    public enum Types
    {
        Chart = 3,
        Group = 6,
        Line = 9,
        Picture = 13,
        Textbox = 17,
        Image = 100,
        UserControl,
        AutoShape = 1,
        SmartArt = 24,
        Graphic = 28,
        Button = 8
    }
}
