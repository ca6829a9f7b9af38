// Stand-in for the Excel object model: copying ranges (to a destination, or through the clipboard and PasteSpecial, with
// transpose and skip-blanks), and merging (the merged areas each sheet keeps, Formats.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Range
    {
        /// <summary>The range last copied without a destination.</summary>
        private static Range _clipboard;

        /// <summary>Copies to the destination's top-left cell; without one, to the clipboard.</summary>
        public dynamic Copy(object Destination = null)
        {
            if (Destination is Range dest)
                PasteTo(dest, XlPasteType.xlPasteAll, false, false);
            else
                _clipboard = this;
            return true;
        }

        public dynamic PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, object SkipBlanks = null, object Transpose = null)
        {
            _clipboard?.PasteTo(this, Paste, SkipBlanks is bool s && s, Transpose is bool t && t);
            return true;
        }

        private void PasteTo(Range dest, XlPasteType paste, bool skipBlanks, bool transpose)
        {
            bool contents = paste != XlPasteType.xlPasteFormats && paste != XlPasteType.xlPasteColumnWidths && paste != XlPasteType.xlPasteComments && paste != XlPasteType.xlPasteValidation;
            bool formats = paste == XlPasteType.xlPasteAll || paste == XlPasteType.xlPasteAllExceptBorders || paste == XlPasteType.xlPasteFormats
                || paste == XlPasteType.xlPasteFormulasAndNumberFormats || paste == XlPasteType.xlPasteValuesAndNumberFormats;
            var source = Worksheet.CellStore.Where(kv => Contains(kv.Key) && !(skipBlanks && kv.Value.Value == null && kv.Value.Formula == null))
                .ToDictionary(kv => transpose ? (dest.R1 + kv.Key.Column - C1, dest.C1 + kv.Key.Row - R1) : (dest.R1 + kv.Key.Row - R1, dest.C1 + kv.Key.Column - C1), kv => kv.Value);
            int rows = R2 - R1 + 1, cols = C2 - C1 + 1;
            var target = new Range(dest.Worksheet, dest.R1, dest.C1, dest.R1 + (transpose ? cols : rows) - 1, dest.C1 + (transpose ? rows : cols) - 1);
            if (!skipBlanks)
                foreach (var cell in dest.Worksheet.CellStore.Where(kv => target.Contains(kv.Key) && !source.ContainsKey(kv.Key)).Select(kv => kv.Value))
                {
                    if (contents) { cell.Value = null; cell.Formula = null; }
                    if (formats) cell.NumberFormat = "General";
                }
            foreach (var kv in source)
            {
                var to = dest.Get(kv.Key.Item1, kv.Key.Item2, true);
                if (contents) { to.Value = kv.Value.Value; to.Formula = paste == XlPasteType.xlPasteValues || paste == XlPasteType.xlPasteValuesAndNumberFormats ? null : kv.Value.Formula; }
                if (formats) to.NumberFormat = kv.Value.NumberFormat;
            }
            dest.Worksheet.Parent.Saved = false;
        }

        /// <summary>Merges the range into one area; merged areas it meets are unmerged first.</summary>
        public void Merge(object Across = null) => MergeCells = true;
    }
}
