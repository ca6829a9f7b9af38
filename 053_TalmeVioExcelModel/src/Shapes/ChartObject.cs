/*
 * Adapts an embedded Excel chart object to the model's IChartObject and pairs it with the owning
 * Worksheet wrapper, so the cell ranges it returns belong to that sheet. The inner Chart wrapper
 * is created once in the constructor, while Shape and the cell-range properties build new wrappers
 * on every read. Position and size are passed straight to Excel in points, and the Excel calls run
 * inside ExcelSafeLocale scopes.
 */
namespace TalmeVio.Excel.Model.Shapes
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class ChartObject : Model.Shapes.IChartObject
    {
        /// <summary>
        /// Owning sheet wrapper, passed to every Range and Shape this object creates.
        /// </summary>
        private Worksheet _sheet;
        private Excel.ChartObject _chartobj;
        private Chart _chart;

        internal ChartObject(Worksheet sheet, Excel.ChartObject chartobj)
        {
            _sheet = sheet;
            _chartobj = chartobj;
            // Excel's Chart is read once here, and every later read of Chart returns this same
            // wrapper.
            _chart = new Chart(_chartobj.Chart);
        }

        #region IChartObject Members

        public Worksheet Worksheet
        {
            get
            {
                return _sheet;
            }
        }

        public Model.Shapes.IChart Chart
        {
            get
            {
                return _chart;
            }
        }

        public string Name
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _chartobj.Name;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _chartobj.Name = value;
                }
            }
        }

        public void Copy()
        {
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                _chartobj.Copy();
            }
        }

        public void CopyPicture()
        {
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                // Copies an image of the chart to the clipboard as it would appear when printed,
                // in picture format rather than bitmap.
                _chartobj.CopyPicture(Excel.XlPictureAppearance.xlPrinter, Excel.XlCopyPictureFormat.xlPicture);
            }
        }

        public Shape Shape
        {
            get
            {
                // Wraps the first shape in the chart object's shape range; a new Shape is returned
                // on each read, so two reads give distinct wrappers for the same shape.
                return new Shape(_sheet, _chartobj.ShapeRange.Item(1));
            }
        }

        /// <summary>
        /// Top and Left are the offset from the sheet's top-left corner, and Height and Width are
        /// the size, all in points as Excel reports them.
        /// </summary>
        public double Top
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _chartobj.Top;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _chartobj.Top = value;
                }
            }
        }

        public double Left
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _chartobj.Left;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _chartobj.Left = value;
                }
            }
        }

        public double Height
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _chartobj.Height;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _chartobj.Height = value;
                }
            }
        }

        public double Width
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _chartobj.Width;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _chartobj.Width = value;
                }
            }
        }

        public Model.Range TopLeftCell
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // Range.CreateRange ties the returned range to this object's worksheet
                    // wrapper.
                    return Range.CreateRange(_sheet, _chartobj.TopLeftCell);
                }
            }
        }

        public Model.Range BottomRightCell
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return Range.CreateRange(_sheet, _chartobj.BottomRightCell);
                }
            }
        }

        public Model.Range AssociatedRange
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // Builds the block spanning both corner cells on the top-left cell's own
                    // sheet, e.g. a chart lying over B2 to F10 gives B2:F10.
                    return Range.CreateRange(_sheet, _chartobj.TopLeftCell.Worksheet.Range[_chartobj.TopLeftCell, _chartobj.BottomRightCell]);
                }
            }
        }
        #endregion
    }
}
