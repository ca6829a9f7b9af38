// Stand-in for the Microsoft Forms 2.0 interop assembly (Microsoft.Vbe.Interop.Forms): the label control the project
// places on sheets as an OLE object, with the properties it sets and reads.
namespace Microsoft.Vbe.Interop.Forms
{
    public class Label
    {
        public string Caption { get; set; }
        public dynamic Font { get; set; }
        public int BackColor { get; set; }
        public int BorderColor { get; set; }
        public int ForeColor { get; set; }
        public bool WordWrap { get; set; }
        public fmBackStyle BackStyle { get; set; } = fmBackStyle.fmBackStyleOpaque;
        public fmBorderStyle BorderStyle { get; set; }
        public fmPicturePosition PicturePosition { get; set; }
        public fmSpecialEffect SpecialEffect { get; set; }
        public fmTextAlign TextAlign { get; set; } = fmTextAlign.fmTextAlignLeft;
    }

    public class ReturnBoolean
    {
        public bool Value { get; set; }
    }
}
