/*
 * Shows and edits a report link type as a clickable icon in a grid cell. Each click on an editable
 * cell advances the value through the link types that the owning column allows. A tooltip names
 * the current type, with the captions of the two reports involved. The column supplies the allow
 * flags, the two reports and the workbook. Read-only cells are drawn light gray and lose their
 * left and right borders.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public class DataGridViewReportLinkTypeCell : DataGridViewImageCell
    {
        /// <summary>
        /// A new cell starts as NoLink rather than null, so its value is a valid ReportLinkType
        /// from the start.
        /// </summary>
        public DataGridViewReportLinkTypeCell() : base()
        {
            Value = ReportLinkType.NoLink;
        }

        public bool AllowIncomingLinks
        {
            // This returns true when the cell has no owning column of the report-link type, for
            // example a cell that is not yet in a grid, so such a cell allows every link type.
            get 
            {
                DataGridViewReportLinkTypeColumn col = OwningColumn as DataGridViewReportLinkTypeColumn;
                if (col != null)
                {
                    return col.AllowIncomingLinks;
                }

                return true;
            }
        }

        public bool AllowOutgoingLinks
        {
            // Like AllowIncomingLinks, this is true unless an owning
            // DataGridViewReportLinkTypeColumn says otherwise.
            get
            {
                DataGridViewReportLinkTypeColumn col = OwningColumn as DataGridViewReportLinkTypeColumn;
                if (col != null)
                {
                    return col.AllowOutgoingLinks;
                }

                return true;
            }
        }

        public override Type ValueType
        {
            get
            {
                return typeof(ReportLinkType);
            }
        }

        public override Type FormattedValueType
        {
            get
            {
                return typeof(Icon);
            }
        }

        /// <summary>
        /// A null value draws no image. Any other value is cast to ReportLinkType, so a value of
        /// another type throws InvalidCastException here.
        /// </summary>
        protected override Object GetFormattedValue(Object value, 
                int rowIndex, ref DataGridViewCellStyle cellStyle,
                TypeConverter valueTypeConverter,
                TypeConverter formattedValueTypeConverter,
                DataGridViewDataErrorContexts context)
        {
            if (value == null)
            {
                return null;
            }

            return GetImageForReportLinkType((ReportLinkType)value);
        }

        Image GetImageForReportLinkType(ReportLinkType type)
        {
            // NoLink and any unlisted value fall through to null, so such a cell shows no icon.
            switch (type)
            {
                case ReportLinkType.TwoWay:
                    return Properties.Resources.link_2way;

                case ReportLinkType.Master:
                    return Properties.Resources.link_master;

                case ReportLinkType.Slave:
                    return Properties.Resources.link_slave;
            }

            return null;
        }

        /// <summary>
        /// A null Value counts as NoLink, so the click and tooltip logic never has to handle null.
        /// </summary>
        ReportLinkType GetValue()
        {
            if (Value == null)
            {
                return ReportLinkType.NoLink;
            }

            return (ReportLinkType)Value;
        }

        /// <summary>
        /// Clicks on read-only cells do nothing. The new value is set before base.OnClick, so the
        /// base click handling sees the updated value.
        /// </summary>
        protected override void OnClick(DataGridViewCellEventArgs e)
        {
            if (ReadOnly)
            {
                return;
            }

            Value = GetNextReportLinkType(GetValue());
            base.OnClick(e);
        }

        protected override void OnMouseEnter(int rowIndex)
        {
            // The tooltip is rebuilt on every mouse enter, so it always matches the value the cell
            // holds at that moment.
            ToolTipText = GetToolTipForReportLinkType(GetValue());

            base.OnMouseEnter(rowIndex);
        }

        string GetToolTipForReportLinkType(ReportLinkType type)
        {
            String format;
            // Master and Slave use format strings that take the subject caption as {0} and the
            // object caption as {1}. TwoWay and NoLink return fixed text straight from the switch.
            switch (type)
            {
                case ReportLinkType.Master:
                    format = TextResources.GetString("linkTypeMasterFormat");
                    break;

                case ReportLinkType.Slave:
                    format = TextResources.GetString("linkTypeSlaveFormat");
                    break;

                case ReportLinkType.TwoWay:
                    return TextResources.GetString("linkTypeTwoWay");

                default:
                    return TextResources.GetString("linkTypeNoLink");
            }

            String srCaption, orCaption;
            GetReportCaptions(out srCaption, out orCaption);
            return String.Format(format, srCaption, orCaption);
        }

        void GetReportCaptions(out String subjectReportCaption, out String objectReportCaption)
        {
            // Fallback captions are set first, so both out values are set even when there is no
            // owning column or no subject report.
            DataGridViewReportLinkTypeColumn col = OwningColumn as DataGridViewReportLinkTypeColumn;

            subjectReportCaption = TextResources.GetString("linkThisReportFallbackCaption");
            objectReportCaption = TextResources.GetString("linkOtherReportFallbackCaption");

            if (col != null)
            {
                if (col.SubjectReport != null)
                {
                    subjectReportCaption = col.SubjectReport.GetCaption(col.Workbook);
                }
                // A null object report means the link targets all reports, so that caption
                // replaces the "other report" fallback.
                if (col.ObjectReport == null)
                {
                    objectReportCaption = TextResources.GetString("linkAllReportsCaption");
                }
                else
                {
                    objectReportCaption = col.ObjectReport.GetCaption(col.Workbook);
                }
            }
        }

        /// <summary>
        /// Clicking moves NoLink → TwoWay → Master → NoLink when both directions are allowed. With
        /// only outgoing links allowed, it moves NoLink → Master → NoLink. With outgoing links not
        /// allowed, it stays at NoLink. Slave and any other value go to NoLink, so clicking never
        /// produces Slave.
        /// </summary>
        ReportLinkType GetNextReportLinkType(ReportLinkType type)
        {
            switch (type)
            {
                case ReportLinkType.NoLink:
                    if (AllowIncomingLinks && AllowOutgoingLinks)
                    {
                        return ReportLinkType.TwoWay;
                    }
                    else if (AllowOutgoingLinks)
                    {
                        return ReportLinkType.Master;
                    }
                    else
                    {
                        return ReportLinkType.NoLink;
                    }

                case ReportLinkType.TwoWay:
                    if (AllowOutgoingLinks)
                    {
                        return ReportLinkType.Master;
                    }
                    else
                    {
                        return ReportLinkType.NoLink;
                    }

                default:
                    return ReportLinkType.NoLink;
            }
        }

        /// <summary>
        /// This sets the requested type if the column permits it. Otherwise it takes the next type
        /// in the click cycle after the requested one. For example, TwoWay requested with only
        /// outgoing links allowed gives Master. Slave requested without incoming links gives
        /// NoLink.
        /// </summary>
        internal void SetAllowedValue(ReportLinkType type)
        {
            switch (type)
            {
                case ReportLinkType.TwoWay:
                    if (AllowIncomingLinks && AllowOutgoingLinks)
                    {
                        Value = ReportLinkType.TwoWay;
                        return;
                    }
                    break;

                case ReportLinkType.Master:
                    if (AllowOutgoingLinks)
                    {
                        Value = ReportLinkType.Master;
                        return;
                    }
                    break;

                case ReportLinkType.Slave:
                    if (AllowIncomingLinks)
                    {
                        Value = ReportLinkType.Slave;
                        return;
                    }
                    break;

                case ReportLinkType.NoLink:
                default:
                    Value = ReportLinkType.NoLink;
                    return;
            }

            Value = GetNextReportLinkType(type);
        }

        protected override void PaintBorder(Graphics graphics, Rectangle clipBounds, Rectangle bounds, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle)
        {
            // Read-only cells draw no left or right border, so neighbouring read-only cells look
            // joined. The last column keeps its right border so the grid's edge stays closed.
            DataGridViewAdvancedCellBorderStyle borderRight = ReadOnly ? DataGridViewAdvancedCellBorderStyle.None : advancedBorderStyle.Right;

            // Restore border
            if (ColumnIndex == DataGridView.Columns.Count - 1)
            {
                // Last column.
                borderRight = advancedBorderStyle.Right;
            }

            base.PaintBorder(graphics, clipBounds, bounds, cellStyle, new DataGridViewAdvancedBorderStyle()
            {
                Top = advancedBorderStyle.Top,
                Bottom = advancedBorderStyle.Bottom,
                Left = ReadOnly ? DataGridViewAdvancedCellBorderStyle.None : advancedBorderStyle.Left,
                Right = borderRight
            });
        }

        protected override void Paint(Graphics graphics, 
            Rectangle clipBounds, 
            Rectangle cellBounds, 
            int rowIndex,
            DataGridViewElementStates elementState, 
            object value,
            Object formattedValue, 
            String errorText, 
            DataGridViewCellStyle cellStyle, 
            DataGridViewAdvancedBorderStyle advancedBorderStyle, 
            DataGridViewPaintParts paintParts)
        {
            // The style is cloned before the gray background is applied, so the style object
            // passed in by the grid is not changed.
            DataGridViewCellStyle cs = cellStyle;
            if (ReadOnly)
            {
                cs = cellStyle.Clone();
                cs.BackColor = cs.SelectionBackColor = Color.LightGray;
            }

            base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, value, formattedValue, errorText, cs, advancedBorderStyle, paintParts);
        }
    }
}
