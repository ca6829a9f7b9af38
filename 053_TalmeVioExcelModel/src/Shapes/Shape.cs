/*
 * Adapts an Excel drawing shape to the model's IShape and ties it to the worksheet wrapper it came
 * from. The cell-range properties return null instead of throwing when Excel cannot report the
 * cells, and a group shape exposes its members as further Shape wrappers built lazily. Visibility
 * is mapped between Office's tri-state value and a bool. Most reads and writes to the interop
 * shape run inside an ExcelSafeLocale scope closed by a using block, and the raw interop shape
 * stays reachable through ExcelShape.
 */
using System.Collections.Generic;
using TalmeVio.Collections;

namespace TalmeVio.Excel.Model.Shapes
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class Shape : Model.Shapes.IShape
    {
        private Worksheet _sheet;
        private Excel.Shape _shape;

        public Shape(Worksheet sheet, Excel.Shape shape)
        {
            _sheet = sheet;
            _shape = shape;
        }
        #region IShape Members
        public Worksheet Worksheet
        {
            get
            {
                return _sheet;
            }
        }

        /// <summary>
        /// Returns null rather than throwing if Excel raises any error while reading the cell or
        /// wrapping it.
        /// </summary>
        public Model.Range TopLeftCell
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    try
                    {
                        return TalmeVio.Excel.Model.Range.CreateRange(_sheet, _shape.TopLeftCell);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }

        public Model.Range BottomRightCell
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    try
                    {
                        return TalmeVio.Excel.Model.Range.CreateRange(_sheet, _shape.BottomRightCell);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Spans both corner cells on the top-left cell's sheet, e.g. a shape over C3 to E7 gives
        /// C3:E7; returns null if either corner cannot be read.
        /// </summary>
        public Model.Range AssociatedRange
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    try
                    {
                        return TalmeVio.Excel.Model.Range.CreateRange(_sheet, _shape.TopLeftCell.Worksheet.Range[_shape.TopLeftCell, _shape.BottomRightCell]);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }

        public string Name
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _shape.Name;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _shape.Name = value;
                }
            }
        }

        public string AlternativeText
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _shape.AlternativeText;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _shape.AlternativeText = value;
                }
            }
        }

        public Model.Shapes.Types Type
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // The cast keeps Excel's numeric shape type, so the model's Types members must
                    // carry the same numbers; GroupItems relies on this to detect groups.
                    return (Model.Shapes.Types)_shape.Type;
                }
            }
        }

        public Excel.Shape ExcelShape
        {
            get
            {
                return _shape;
            }
        }

        public void Copy()
        {
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                _shape.Copy();
            }
        }

        /// <summary>
        /// Passes no arguments, so Excel chooses the appearance and format of the copied picture,
        /// whereas ChartObject.CopyPicture asks for printer appearance.
        /// </summary>
        public void CopyPicture()
        {
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                _shape.CopyPicture();
            }
        }

        /// <summary>
        /// Size and position are single-precision points as Excel's Shape stores them, whereas
        /// ChartObject uses doubles.
        /// </summary>
        public float Height
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _shape.Height;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _shape.Height = value;
                }
            }
        }

        public float Width
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _shape.Width;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _shape.Width = value;
                }
            }
        }

        public float Left
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _shape.Left;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _shape.Left = value;
                }
            }
        }

        public float Top
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    return _shape.Top;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    _shape.Top = value;
                }
            }
        }

        public bool Visible
        {
            get
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // Both msoTrue and msoCTrue count as visible; msoFalse and any other state,
                    // such as mixed, read as false.
                    return _shape.Visible == Microsoft.Office.Core.MsoTriState.msoTrue || _shape.Visible == Microsoft.Office.Core.MsoTriState.msoCTrue;
                }
            }
            set
            {
                using(ExcelSafeLocale.BeginSafeLocale())
                {
                    // Only msoTrue or msoFalse is ever written.
                    _shape.Visible = value ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                }
            }
        }

        public IEnumerable<Model.Shapes.IShape> GroupItems
        {
            get
            {
                // For a shape that is not a group the sequence is empty; nothing runs until the
                // caller starts enumerating.
                if(this.Type == Model.Shapes.Types.Group)
                {
                    // GroupItems is 1-based and its Count is re-read on each step; each member
                    // gets a fresh wrapper on the same worksheet.
                    for(int i = 1; i <= _shape.GroupItems.Count; i++)
                    {
                        yield return new Shape(_sheet, _shape.GroupItems.Item(i));
                    }
                }
            }
        }

        public void Delete()
        {
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                // The wrapper keeps its reference to the interop shape after the deletion.
                _shape.Delete();
            }
        }

        #endregion
    }
}
