// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): the application's built-in dialogs, formula
// conversion between A1 and R1C1 references, the workbook's 56-colour palette, and the application's event connection
// point (the add-in advises its event sink there).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Workbook
    {
        IndexedProperty<object> Colors { get; }
    }

    public partial interface Application
    {
        Dialogs Dialogs { get; }
        dynamic ConvertFormula(object Formula, XlReferenceStyle FromReferenceStyle, object ToReferenceStyle = null, object ToAbsolute = null, object RelativeTo = null);
    }

    /// <summary>Dialogs[XlBuiltInDialog]: one Dialog per built-in dialog, kept so the host can set its answer.</summary>
    public partial class Dialogs
    {
        private readonly Dictionary<XlBuiltInDialog, Dialog> _items = new Dictionary<XlBuiltInDialog, Dialog>();
        public Dialog this[XlBuiltInDialog Index] => _items.TryGetValue(Index, out var d) ? d : _items[Index] = new Dialog();
    }

    public partial class ApplicationClass : UCOMIConnectionPointContainer
    {
        public Dialogs Dialogs { get; } = new Dialogs();

        private readonly Dictionary<Guid, ConnectionPoint> _connectionPoints = new Dictionary<Guid, ConnectionPoint>();

        /// <summary>The connection point of an event interface (AppEvents): one per interface, made on first request.</summary>
        public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
        {
            if (!_connectionPoints.TryGetValue(riid, out var point))
                _connectionPoints[riid] = point = new ConnectionPoint(this, riid);
            ppCP = point;
        }

        public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum) => throw new NotSupportedException();

        /// <summary>
        /// Converts the cell references of a formula between A1 and R1C1 style, relative to RelativeTo (else the active
        /// cell, else A1). Text in quotes is left alone; each reference keeps its absolute or relative form.
        /// </summary>
        public dynamic ConvertFormula(object Formula, XlReferenceStyle FromReferenceStyle, object ToReferenceStyle = null, object ToAbsolute = null, object RelativeTo = null)
        {
            var to = ToReferenceStyle is XlReferenceStyle t ? t : FromReferenceStyle;
            var at = RelativeTo as Range ?? ActiveCell;
            int row = at?.R1 ?? 1, col = at?.C1 ?? 1;
            var parts = Regex.Split(Convert.ToString(Formula), "(\"[^\"]*\"|'[^']*')");
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = FromReferenceStyle == to ? parts[i] : to == XlReferenceStyle.xlR1C1
                    ? Regex.Replace(parts[i], @"(?<![A-Za-z0-9_.\]])(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_(\[])", m =>
                        "R" + Part(m.Groups[3].Length > 0, int.Parse(m.Groups[4].Value), row) + "C" + Part(m.Groups[1].Length > 0, ColumnNumber(m.Groups[2].Value), col))
                    : Regex.Replace(parts[i], @"(?<![A-Za-z0-9_.])[Rr](\[-?\d+\]|\d+)?[Cc](\[-?\d+\]|\d+)?(?![A-Za-z0-9_(])", m =>
                        A1(m.Groups[2].Value, col, true) + A1(m.Groups[1].Value, row, false));
            return string.Concat(parts);
        }

        private static string Part(bool absolute, int n, int origin) => absolute ? n.ToString() : n == origin ? "" : "[" + (n - origin) + "]";

        private static string A1(string part, int origin, bool column)
        {
            bool relative = part.Length == 0 || part[0] == '[';
            int n = part.Length == 0 ? origin : relative ? origin + int.Parse(part.Trim('[', ']')) : int.Parse(part);
            return (relative ? "" : "$") + (column ? ColumnLetters(n) : n.ToString());
        }

        private static int ColumnNumber(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, c) => n * 26 + c - 'A' + 1);

        private static string ColumnLetters(int n) => n <= 0 ? "" : ColumnLetters((n - 1) / 26) + (char)('A' + (n - 1) % 26);
    }

    public partial class Workbook
    {
        // Excel's default palette, as RGB; Colors gives each entry as an OLE colour (red + green*256 + blue*65536).
        private static readonly int[] DefaultPalette =
        {
            0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF, 0x800000, 0x008000, 0x000080, 0x808000, 0x800080, 0x008080,
            0xC0C0C0, 0x808080, 0x9999FF, 0x993366, 0xFFFFCC, 0xCCFFFF, 0x660066, 0xFF8080, 0x0066CC, 0xCCCCFF, 0x000080, 0xFF00FF, 0xFFFF00, 0x00FFFF,
            0x800080, 0x800000, 0x008080, 0x0000FF, 0x00CCFF, 0xCCFFFF, 0xCCFFCC, 0xFFFF99, 0x99CCFF, 0xFF99CC, 0xCC99FF, 0xFFCC99, 0x3366FF, 0x33CCCC,
            0x99CC00, 0xFFCC00, 0xFF9900, 0xFF6600, 0x666699, 0x969696, 0x003366, 0x339966, 0x003300, 0x333300, 0x993300, 0x993366, 0x333399, 0x333333,
        };

        private double[] _palette;

        /// <summary>Colors[Type.Missing] is the whole palette (56 doubles, 1-based as Excel gives it), Colors[i] its entry i.</summary>
        public IndexedProperty<object> Colors => new IndexedProperty<object>((index, _) =>
        {
            _palette ??= DefaultPalette.Select(rgb => (double)((rgb >> 16) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16))).ToArray();
            if (index != null && index != Type.Missing)
                return _palette[Convert.ToInt32(index) - 1];
            var all = Array.CreateInstance(typeof(double), new[] { _palette.Length }, new[] { 1 });
            Array.Copy(_palette, 0, all, 1, _palette.Length);
            return all;
        });

        public dynamic get_Colors(object Index = null) => Colors[Index ?? Type.Missing];
    }

    /// <summary>An event connection point: holds the sinks advised to it, by cookie.</summary>
    public class ConnectionPoint : UCOMIConnectionPoint
    {
        private readonly UCOMIConnectionPointContainer _container;
        private readonly Guid _iid;
        private readonly Dictionary<int, object> _sinks = new Dictionary<int, object>();
        private int _lastCookie;

        public ConnectionPoint(UCOMIConnectionPointContainer container, Guid iid) { _container = container; _iid = iid; }

        public void Advise(object pUnkSink, out int pdwCookie) => _sinks[pdwCookie = ++_lastCookie] = pUnkSink;
        public void Unadvise(int dwCookie) => _sinks.Remove(dwCookie);
        public void GetConnectionInterface(out Guid pIID) => pIID = _iid;
        public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC) => ppCPC = _container;
        public void EnumConnections(out UCOMIEnumConnections ppEnum) => throw new NotSupportedException();
    }
}
