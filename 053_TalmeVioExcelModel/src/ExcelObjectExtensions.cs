/*
 * Extension helpers classify Excel shapes and OLE objects by ProgID, pull the hosted control out
 * of them, and temporarily change the workbook's active sheet and selection. Each lookup goes
 * through the ProgID checks first and then reads late-bound Object properties, turning a
 * COMException into a false result. SelectTemporarily and PreserveSelection return a
 * ResetSelection that records the sheet and selection current at the call, so its Dispose, used in
 * a using block, puts them back.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Model
{
    public static class ExcelObjectExtensions
    {
        /// <summary>
        /// Prefix matched by IsProgIdCppHostControl; it is a settable static field, so changing it
        /// affects every later check.
        /// </summary>
        public static string CppHostControlProgId = "TalmeVio.HostControl";

        public static bool IsValid(this Shape shape)
        {
            try
            {
                // Reading Name goes to the COM object, so a shape whose underlying object no
                // longer exists throws and is reported as invalid.
                return shape != null && shape.Name != null;
            }
            catch (COMException e)
            {
                return false;
            }
        }

        public static bool IsProgIdCppHostControl(string progId)
        {
            // Prefix match, so any ProgID beginning with the host control prefix, such as one with
            // a version suffix, counts; progId must not be null.
            return progId.StartsWith(CppHostControlProgId);
        }

        public static bool IsCppHostControl(this Shape shape)
        {
            try
            {
                return IsProgIdCppHostControl(shape.OLEFormat.progID);
            }
            catch (COMException exc)
            {
                return false;
            }
        }

        public static bool IsCppHostControl(this OLEObject oleObject)
        {
            try
            {
                return IsProgIdCppHostControl(((_OLEObject)oleObject).progID);
            }
            catch (COMException exc)
            {
                return false;
            }
        }

        public static bool TryGetCppHostControl(this Shape shape, out dynamic control)
        {
            control = null;
            try
            {
                if (shape.IsCppHostControl())
                    control = shape.OLEFormat.Object.Object.Object;
                return control != null;
            }
            catch (COMException exc)
            {
                return false;
            }
        }

        public static bool TryGetCppHostControl(this OLEObject oleObject, out dynamic control)
        {
            control = null;
            try
            {
                if (oleObject.IsCppHostControl())
                    control = ((_OLEObject)oleObject).Object.Object;
                return control != null;
            }
            catch (COMException exc)
            {
                return false;
            }
        }

        public static bool TryGetActiveXControl<T>(this OLEObject oleObject, out T control) where T : class
        {
            if (oleObject.TryGetCppHostControl(out dynamic handleSource))
            {
                int handle;
                try
                {
                    // ControlHandle is late-bound, so an object without it raises a binder error
                    // and the handle falls back to 0.
                    handle = (int)handleSource.ControlHandle;
                }
                catch (RuntimeBinderException)
                {
                    // If this isn't an Active X control, there will not be a ControlHandle.
                    handle = 0;
                }

                control = System.Windows.Forms.Control.FromHandle(new IntPtr(handle)) as T;

                // When the handle belongs to a WPF container wrapper rather than a T, the control
                // it contains is tried instead.
                if (control == null && System.Windows.Forms.Control.FromHandle(new IntPtr(handle)) is IWPFContainer wpf)
                    control = wpf.ContainedControl as T;
            }
            else
            {
                object obj = null;

                try
                {
                    // Any failure reading the raw object leaves obj null, so the method returns
                    // false.
                    obj = ((_OLEObject)oleObject).Object;
                }
                catch { }

                control = obj as T;
            }

            return control != null;
        }

        public static IDisposable SelectTemporarily(this Shape shape)
        {
            // Captures the active sheet and selection before anything is changed so Dispose can
            // restore them.
            ResetSelection rs = new ResetSelection
            {
                OriginalActiveSheet = ((_Application)shape.Application).ActiveSheet,
                OriginalSelection = ((_Application)shape.Application).Selection
            };

            Microsoft.Office.Interop.Excel.Worksheet parentSheet = shape.Parent as Microsoft.Office.Interop.Excel.Worksheet;
            if (parentSheet == null)
            {// try the parent of the shape parent - this will work for Grouped shapes
                // A grouped shape's parent is its GroupShapes collection, whose parent is the
                // group shape on the worksheet.
                parentSheet = ((shape.Parent as Microsoft.Office.Interop.Excel.GroupShapes)?.Parent as Shape)?.Parent as Microsoft.Office.Interop.Excel.Worksheet;
            }

            if (parentSheet != null)
            {
                // A hidden sheet is made visible and its old visibility saved so Dispose can hide
                // it again.
                if (((_Worksheet)parentSheet).Visible != XlSheetVisibility.xlSheetVisible)
                {
                    rs.ActiveSheetVisibility = ((_Worksheet)parentSheet).Visible;
                    ((_Worksheet)parentSheet).Visible = XlSheetVisibility.xlSheetVisible;
                }
                ((_Worksheet)parentSheet).Activate();
                // The sheet is activated first, since a shape can only be selected on the active
                // sheet.
                shape.Select();

                rs.NewActiveSheet = parentSheet;
            }

            // If no worksheet was found nothing changes, yet disposing still reactivates the
            // original sheet and selection.
            return rs;
        }

        public static IDisposable PreserveSelection(this Workbook book)
        {
            return PreserveSelection(((_Workbook)book.ExcelWorkbook).Application);
        }

        public static IDisposable PreserveSelection(this Application app)
        {
            return new ResetSelection
            {
                OriginalActiveSheet = ((_Application)app).ActiveSheet,
                OriginalSelection = ((_Application)app).Selection
            };
        }

        #region Helper

        private class ResetSelection : IDisposable
        {
            public dynamic OriginalActiveSheet { get; set; }
            public dynamic OriginalSelection { get; set; }
            public Microsoft.Office.Interop.Excel.Worksheet NewActiveSheet { get; set; }
            public XlSheetVisibility? ActiveSheetVisibility { get; set; }

            /// <summary>
            /// Restores visibility, then the original sheet, then its selection; any exception is
            /// swallowed and skips the remaining steps.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (ActiveSheetVisibility.HasValue)
                    {
                        ((_Worksheet)NewActiveSheet).Visible = ActiveSheetVisibility.Value;
                    }
                    OriginalActiveSheet.Activate();
                    OriginalSelection.Select();
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
