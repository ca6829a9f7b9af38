// Stand-in for the Microsoft Forms 2.0 interop assembly (Microsoft.Vbe.Interop.Forms): the label control and enums the project uses.
namespace Microsoft.Vbe.Interop.Forms
{
    public enum fmBackStyle
    {
        fmBackStyleTransparent = 0,
        fmBackStyleOpaque = 1,
    }

    public enum fmBorderStyle
    {
        fmBorderStyleNone = 0,
        fmBorderStyleSingle = 1,
    }

    /// <summary>
    /// Holds only three of the Forms library's picture positions, each with the library's value.
    /// </summary>
    public enum fmPicturePosition
    {
        fmPicturePositionLeftTop = 0,
        fmPicturePositionLeftCenter = 1,
        fmPicturePositionCenter = 12,
    }

    public enum fmSpecialEffect
    {
        fmSpecialEffectFlat = 0,
        fmSpecialEffectRaised = 1,
        fmSpecialEffectSunken = 2,
        fmSpecialEffectEtched = 3,
        fmSpecialEffectBump = 6,
    }

    public enum fmTextAlign
    {
        fmTextAlignLeft = 1,
        fmTextAlignCenter = 2,
        fmTextAlignRight = 3,
    }
}
