/*
 * Extends the base conditional-format copy with settings that exist only on data bars and on icon
 * sets. After the base copy runs, it checks whether source and target are both data bars, or
 * failing that both icon sets, and copies the matching extra settings. When the two conditions are
 * of different kinds, nothing more is copied. Colors are handed to Modify as source and target
 * objects, because those interfaces expose them only as read-only objects.
 */
using System;

namespace TalmeVio.Excel.Model.Version14
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class ConditionalFormat : TalmeVio.Excel.Model.ConditionalFormat
    {
        public ConditionalFormat()
            : base()
        {
        }

        //Copy the version14 features
        protected override void CopySettings(TalmeVio.Excel.Model.ConditionalFormat from, TalmeVio.Excel.Model.ConditionalFormat to, Workbook book)
        {
            // The base copy runs first, so the common settings are in place before the
            // kind-specific ones.
            base.CopySettings(from, to, book);

            // The as casts yield null when the condition is not of that kind, and the checks below
            // require both sides to match.
            Excel.Databar fromForm = from.FormatCondition as Excel.Databar;
            Excel.Databar toForm = to.FormatCondition as Excel.Databar;

            Excel.IconSetCondition fromIconForm = from.FormatCondition as Excel.IconSetCondition;
            Excel.IconSetCondition toIconForm = to.FormatCondition as Excel.IconSetCondition;

            if( fromForm != null && toForm != null )
            {
                Modify(fromForm.AxisColor, toForm.AxisColor);
                toForm.AxisPosition = fromForm.AxisPosition;
                toForm.BarBorder.Type = fromForm.BarBorder.Type;
                Modify(fromForm.BarBorder.Color, toForm.BarBorder.Color);
                toForm.BarFillType = fromForm.BarFillType;
                toForm.Direction = fromForm.Direction;
                // The color type is copied first and then read back from the target, so a color is
                // copied only when the target now uses an explicit color; for any other type the
                // color copy is skipped.
                toForm.NegativeBarFormat.ColorType = fromForm.NegativeBarFormat.ColorType;
                if( toForm.NegativeBarFormat.ColorType == Excel.XlDataBarNegativeColorType.xlDataBarColor )
                {
                    Modify(fromForm.NegativeBarFormat.Color, toForm.NegativeBarFormat.Color);
                }
                toForm.NegativeBarFormat.BorderColorType = fromForm.NegativeBarFormat.BorderColorType;
                if( toForm.NegativeBarFormat.BorderColorType == Excel.XlDataBarNegativeColorType.xlDataBarColor )
                {
                    Modify(fromForm.NegativeBarFormat.BorderColor, toForm.NegativeBarFormat.BorderColor);
                }
            }
            else if( fromIconForm != null && toIconForm != null )
            {
                Excel.IconSet fromSet = fromIconForm.IconSet as Excel.IconSet;
                // Per-criterion icons are copied only for custom icon sets, so targets with any
                // other set keep their own icons.
                if( fromSet != null && fromSet.ID == Excel.XlIconSet.xlCustomSet )
                {
                    // Only criteria present on both sides are copied, counting from 1. For
                    // example, 5 source criteria and 3 target criteria give iCount 3, so indices 1
                    // to 3 are copied.
                    int iCount = Math.Min( toIconForm.IconCriteria.Count, fromIconForm.IconCriteria.Count );
                    for( int iIconCriteria = 1; iIconCriteria <= iCount; ++iIconCriteria )
                    {
                        Excel.IconCriterion fromCriteria = fromIconForm.IconCriteria[iIconCriteria];
                        toIconForm.IconCriteria[iIconCriteria].Icon = fromCriteria.Icon;
                    }
                }
            }
        }
    }
}
