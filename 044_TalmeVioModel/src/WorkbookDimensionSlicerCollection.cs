using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Extensions;
using static TalmeVio.Xml.Serialization.SerialisableObject;

namespace TalmeVio.Model
{
    /// <summary>
    /// Panel settings for a workbook's dimension slicers, kept with the slicer list and
    /// round-tripped through the "workbookdimensionslicers" XML element. Every property written in
    /// WriteAttributes needs a matching case in ReadAttributes or it is lost on reload.
    /// </summary>
    public class WorkbookDimensionSlicerCollection : SerialisableObjectCollection<WorkbookDimensionSlicer>
    {
        public const DockPositions DefaultDockPosition = DockPositions.Right;

        /// <summary>
        /// Has the size been converted to points (72dpi) yet
        /// </summary>
        private bool SizeIsInPoints;

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkbookDimensionSlicerCollection"/> class.
        /// </summary>
        public WorkbookDimensionSlicerCollection() : base("workbookdimensionslicers")
        {
            Visible = true;
            VisibleWhenNoSlicersOnSheet = true;
            // Starts as Unknown rather than DefaultDockPosition; FlowDirection treats Unknown as
            // vertical.
            DockPosition = DockPositions.Unknown;
        }

        public static readonly Size DefaultSize = new Size(300, 300);

        /// <summary>
        /// Gets the <see cref="WorkbookDimensionSlicer"/> with the specified guid.
        /// </summary>
        public WorkbookDimensionSlicer this[Guid guid] => this.FirstOrDefault(s => s.Slicer.Guid == guid);

        public bool Remove( DimensionSlicer ds )
        {
            WorkbookDimensionSlicer ws = this.FirstOrDefault(s => s.Slicer == ds);
            // Returns false when no entry wraps the given slicer, so callers can tell nothing was
            // removed. Only the first match is removed.
            return ws != null && Remove(ws);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the workbook dimension slicers are visible.
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the workbook dimension slicer
        /// is visible even when no dim slicers are on the sheet
        /// </summary>
        public bool VisibleWhenNoSlicersOnSheet { get; set; }

        /// <summary>
        /// Gets or sets a value determining where the WorkbookDimensionSlicers are docked.
        /// </summary>
        public DockPositions DockPosition { get; set; }

        /// <summary>
        /// Gets or sets the background color.
        /// </summary>
        public Color BackgroundColor { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the design options expander is visible in the workbook dimension slicer panel.
        /// </summary>
        public bool DesignOptionsVisible { get; set; }

        /// <summary>
        /// Gets the direction of slicers in the control.  Direction is controlled by the dock position.
        /// </summary>
        public Directions FlowDirection => DockPosition == DockPositions.Top || DockPosition == DockPositions.Bottom ? Directions.Horizontal : Directions.Vertical;

        /// <summary>
        /// Gets or sets a value indicating whether the slicers are printed.
        /// </summary>
        public bool Print { get; set; }
        /// <summary>
        /// Gets or sets a  Print title for the slicers when they are printed to the worksheet.
        /// </summary>
        public string PrintTitle { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the printed slicer selections are added after the last column or row of the worksheet or at the top.
        /// </summary>
        public bool PrintAddToEnd { get; set; }

        /// <summary>
        /// Print slicer values and the corresponding selections to the worksheet in a table
        /// </summary>
        public bool PrintAsTable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether we should use the selections or all entries on new report button.
        /// </summary>
        public bool PrintSelectionsOnly { get; set; }

       /// <summary>
       /// Gets or sets a value indicating whether the auto apply component is visible.
       /// Only applies when doclocation is not floating...
       /// </summary>
       public bool ApplyVisible { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether selections are applied automatically.
        /// Auto apply automatically select range if it's not the selection.  This gets annoying if the user
        /// wants to make a change elsewhere.
        /// </summary>
        public bool AutoApply { get; set; }

        /// <summary>
        /// Gets or sets the size of the window when it's floating.
        /// This is also used by rtc when trying to figure out how much space
        /// we need to add when moving the slicer window.  DockPosition
        /// isn't enough as the slicer window may also be in code - and its docking
        /// will be controlled by the workbook slicer collection we're in.
        /// </summary>
        public Size Size { get; set; }

        /// <summary>
        /// Hides the slicer border
        /// </summary>
        public bool HideBorder { get; set; }

        /// <summary>
        /// Sets the size using the dpi provided
        /// </summary>
        /// <param name="dpi"></param>
        public void SetDpi(float dpi )
        {
            // The conversion runs at most once per collection; a second call would shrink the size
            // again. The flag is saved as "sizeinpts", so a size restored from XML that was
            // already converted is not scaled a second time.
            if ( SizeIsInPoints )
                return;

            //We have to convert the size to points (72 dpi) as that's what the drawing runs with...so at inch (72)
            //will be 72x72
            Size = new Size((int)((float)Size.Width * 72f / dpi), (int)(((float)Size.Height + 14 /*Slicer display area header only*/) * 72f / dpi));

            // Set only after Size is replaced, so the flag and the stored size always agree. At 96
            // dpi, 300x300 becomes 225x236: (300+14)*72/96 gives 235.5, truncated to 235... the
            // int cast drops fractions, so rounding never goes up.
            SizeIsInPoints = true;
        }

     

        /// <summary>
        /// Called when [write attributes].
        /// </summary>
        protected override void WriteAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("visible", BoolToString(Visible));
            writer.WriteAttributeString("visiblewhennoslicersvis", BoolToString(VisibleWhenNoSlicersOnSheet));
            // Stored as the enum's integer value, so reordering or renumbering DockPositions
            // changes what saved files restore to.
            writer.WriteAttributeString("dock", ((int)DockPosition).ToString());
            writer.WriteAttributeString("size", Size.ToXmlString());
            // Must be written alongside "size" so a reload knows whether SetDpi has already scaled
            // it.
            writer.WriteAttributeString("sizeinpts", BoolToString(SizeIsInPoints));
            writer.WriteAttributeString("bgcolor", BackgroundColor.ToHtml());
            writer.WriteAttributeString("designoptsvis", BoolToString(DesignOptionsVisible));

            writer.WriteAttributeString("print", BoolToString(Print));
            // PrintTitle is never set by the constructor, so it may be null here.
            writer.WriteAttributeString("printtitle", PrintTitle);
            writer.WriteAttributeString("printaddtoend", BoolToString(PrintAddToEnd));
            writer.WriteAttributeString("printselectionsonly", BoolToString(PrintSelectionsOnly));
            writer.WriteAttributeString("applyvisible", BoolToString(ApplyVisible));
            writer.WriteAttributeString("autoapply", BoolToString(AutoApply));
            writer.WriteAttributeString("printastable", BoolToString(PrintAsTable));
            writer.WriteAttributeString("hideborder", BoolToString(HideBorder));
        }

        /// <summary>
        /// Read the attributes for the property in ReadXml
        /// </summary>
        /// <param name="reader">The reader.</param>
        protected override void ReadAttributes(XmlReader reader)
        {
            // Attributes may come in any order and unknown names are ignored, so older or newer
            // files still load; anything absent keeps its constructor or default value.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "visible":
                        Visible = IsTrue(reader.Value);
                        break;
                    case "visiblewhennoslicersvis":
                        VisibleWhenNoSlicersOnSheet = IsTrue(reader.Value);
                        break;
                    case "dock":
                        // Throws FormatException on a non-numeric value; an integer outside the
                        // enum is accepted as it stands, since the cast does no range check.
                        DockPosition = (DockPositions)int.Parse(reader.Value);
                        break;
                    case "size":
                        Size = DrawingExtensions.SizeFromXmlString(reader.Value);
                        break;
                    case "sizeinpts":
                        SizeIsInPoints = IsTrue(reader.Value);
                        break;
                    case "bgcolor":
                        BackgroundColor = DrawingExtensions.FromHtml( reader.Value );
                        break;
                    case "designoptsvis":
                        DesignOptionsVisible = IsTrue( reader.Value );
                        break;
                    case "print":
                        Print = IsTrue( reader.Value);
                        break;
                    case "printtitle":
                        PrintTitle = reader.Value;
                        break;
                    case "printaddtoend":
                        PrintAddToEnd = IsTrue( reader.Value );
                        break;
                    case "hideborder":
                        HideBorder = IsTrue( reader.Value );
                        break;
                    case "printselectionsonly":
                        PrintSelectionsOnly = IsTrue( reader.Value );
                        break;
                    case "applyvisible":
                        ApplyVisible = IsTrue( reader.Value );
                        break;
                    case "autoapply":
                        AutoApply = IsTrue( reader.Value );
                        break;
                    case "printastable":
                        PrintAsTable = IsTrue(reader.Value);
                        break;
                }
            }
        }
    }
}
