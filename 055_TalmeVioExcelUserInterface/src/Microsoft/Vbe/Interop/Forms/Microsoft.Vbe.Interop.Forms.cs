/*
 * Local declarations of Microsoft Forms label event delegates and style enums, each tagged with
 * the type library's identifier and full type name so the runtime treats it as the same type as
 * the one in the interop assembly. Each member's numeric value must stay exactly as the type
 * library defines it, because COM passes the number, not the name.
 */
namespace Microsoft.Vbe.Interop.Forms {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Button and Shift arrive as short and the pointer position as float, matching the COM event
    /// signature, and InAttribute marks every argument as passed in only; the MouseMove and MouseUp
    /// delegates below share this signature.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0d452ee1-e08f-101a-852e-02608c4d0bb4", "Microsoft.Vbe.Interop.Forms.LabelControlEvents_MouseDownEventHandler")]
    public delegate void LabelControlEvents_MouseDownEventHandler([System.Runtime.InteropServices.InAttribute()] short Button, [System.Runtime.InteropServices.InAttribute()] short Shift, [System.Runtime.InteropServices.InAttribute()] float X, [System.Runtime.InteropServices.InAttribute()] float Y);
    
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0d452ee1-e08f-101a-852e-02608c4d0bb4", "Microsoft.Vbe.Interop.Forms.LabelControlEvents_MouseMoveEventHandler")]
    public delegate void LabelControlEvents_MouseMoveEventHandler([System.Runtime.InteropServices.InAttribute()] short Button, [System.Runtime.InteropServices.InAttribute()] short Shift, [System.Runtime.InteropServices.InAttribute()] float X, [System.Runtime.InteropServices.InAttribute()] float Y);
    
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0d452ee1-e08f-101a-852e-02608c4d0bb4", "Microsoft.Vbe.Interop.Forms.LabelControlEvents_MouseUpEventHandler")]
    public delegate void LabelControlEvents_MouseUpEventHandler([System.Runtime.InteropServices.InAttribute()] short Button, [System.Runtime.InteropServices.InAttribute()] short Shift, [System.Runtime.InteropServices.InAttribute()] float X, [System.Runtime.InteropServices.InAttribute()] float Y);
    
    /// <summary>
    /// The GuidAttribute keeps the enum's type library identity, and the TypeIdentifier scope
    /// string, which every type here shares, must match for the equivalence to hold.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("1AFB3130-C129-11CD-A777-00DD01143C57")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0d452ee1-e08f-101a-852e-02608c4d0bb4", "Microsoft.Vbe.Interop.Forms.fmBackStyle")]
    public enum fmBackStyle {
        
        /// <summary>
        /// Transparent is 0, so an unset fmBackStyle field reads as transparent.
        /// </summary>
        fmBackStyleTransparent = 0,
        
        fmBackStyleOpaque = 1,
    }
    
    [System.Runtime.InteropServices.GuidAttribute("5931055C-16BA-101B-989C-00006B82871A")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0d452ee1-e08f-101a-852e-02608c4d0bb4", "Microsoft.Vbe.Interop.Forms.fmBorderStyle")]
    public enum fmBorderStyle {
        
        fmBorderStyleNone = 0,
        
        fmBorderStyleSingle = 1,
    }
    
    [System.Runtime.InteropServices.GuidAttribute("317A54C2-C7B1-11CE-9AFD-00AA00600AB8")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0d452ee1-e08f-101a-852e-02608c4d0bb4", "Microsoft.Vbe.Interop.Forms.fmPicturePosition")]
    public enum fmPicturePosition {
        
        /// <summary>
        /// Values run from 0 to 12 without gaps, so casting a number outside that range gives an
        /// unnamed value rather than an error.
        /// </summary>
        fmPicturePositionLeftTop = 0,
        
        fmPicturePositionLeftCenter = 1,
        
        fmPicturePositionLeftBottom = 2,
        
        fmPicturePositionRightTop = 3,
        
        fmPicturePositionRightCenter = 4,
        
        fmPicturePositionRightBottom = 5,
        
        fmPicturePositionAboveLeft = 6,
        
        fmPicturePositionAboveCenter = 7,
        
        fmPicturePositionAboveRight = 8,
        
        fmPicturePositionBelowLeft = 9,
        
        fmPicturePositionBelowCenter = 10,
        
        fmPicturePositionBelowRight = 11,
        
        fmPicturePositionCenter = 12,
    }
    
    [System.Runtime.InteropServices.GuidAttribute("A7946240-EA45-11CE-8043-00AA006009FA")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0d452ee1-e08f-101a-852e-02608c4d0bb4", "Microsoft.Vbe.Interop.Forms.fmSpecialEffect")]
    public enum fmSpecialEffect {
        
        fmSpecialEffectFlat = 0,
        
        fmSpecialEffectRaised = 1,
        
        fmSpecialEffectSunken = 2,
        
        fmSpecialEffectEtched = 3,
        
        /// <summary>
        /// Values 4 and 5 have no member, so Bump is 6, and casting 4 or 5 yields an unnamed value.
        /// </summary>
        fmSpecialEffectBump = 6,
    }
    
    [System.Runtime.InteropServices.GuidAttribute("66BAAC90-7C2A-11CE-B783-00AA004BA6AE")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0d452ee1-e08f-101a-852e-02608c4d0bb4", "Microsoft.Vbe.Interop.Forms.fmTextAlign")]
    public enum fmTextAlign {
        
        /// <summary>
        /// Numbering starts at 1, so default(fmTextAlign), which is 0, is not a named member.
        /// </summary>
        fmTextAlignLeft = 1,
        
        fmTextAlignCenter = 2,
        
        fmTextAlignRight = 3,
    }
}
