/*
 * Declares the COM-callable contracts for managed controls that live on Excel worksheets.
 * IExcelUserControl and its event interface give the common show, hide, redraw and cell-anchor
 * members. IExcelResizeableControl adds position, size and shape binding, and the date-range
 * picker, pager, Power BI, WPF container and small multiple interfaces build on it. The SetObjects
 * methods take plain object arguments, so a COM caller can hand over workbook, sheet and backing
 * objects without sharing typed interop definitions.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

using TalmeVio.Excel.Model;
using TalmeVio.ViewModel.Interfaces;
using Range = TalmeVio.Excel.Model.Range;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// Every interface here is dual, so clients can bind early through the vtable or late through
    /// IDispatch. The Guid is the interface's COM identity, so it must stay the same for clients
    /// already registered or compiled against it. New members should only be appended, so that the
    /// vtable order is kept.
    /// </summary>
    [ComVisible(true), Guid("C7074FBE-EC54-4539-9247-B308DF9DCD3D"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelDateRangePicker : IExcelResizeableControl
    {
        //COM visable safe entry point for clients of this control to init the backing object.
        void SetObjects(object workbook, object worksheet, object daterangepicker);
    }

    [ComVisible(true), Guid("56F66B6F-1965-49aa-B805-70B305002792"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelMapEvents
    {
        event EventHandler MapCopy;
    }

    [ComVisible(true), Guid("3E1C5A2B-7D4F-4B8E-9C61-0A2F5D7E8B93"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPagerEvents
    {
        event EventHandler Deleted;
    }

    [ComVisible(true), Guid("2279870D-D4B9-44AF-B6C0-930421AD18E5"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPager : IExcelResizeableControl
    {
        //COM visable safe entry point for clients of this control to init the backing object.
        void SetObjects(object oWorkbookset, object oWB, object oSheet, object oPager);
        void RefreshPager();
        void EditPager();
        bool Delete();
    }

    /// <summary>
    /// When exported to COM, an interface carries only its own members, so COM clients reach the
    /// inherited resizeable, data container, user control and event members by querying for those
    /// interfaces.
    /// </summary>
    [ComVisible(true), Guid("D7D97738-EB24-4686-847E-C49F6E8EC941"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPowerBIDisplayObject : IExcelResizeableControl, IPowerBIDataContainer, IUserControl, IExcelPowerBIDisplayObjectEvents
    {
        bool Delete();
        void FiltersChanged(string json);
        void SetActivePage(string pageName);
    }

    [ComVisible(true), Guid("7957E48C-CA7B-42B1-9D67-8AF0DC0EF4FC"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPowerBIDisplayObjectEvents
    {
        event EventHandler PowerBICopy;
    }

    [ComVisible(true), Guid("16A99539-30B7-41fb-91B8-B1FA329DB833"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelResizeableControl : IExcelUserControl, IGuidObject
    {
        bool MoveAndSizeEnabled { get; set; }
        bool MoveAndSizeAll { get; set; }
        bool IsEmbeddedInSheet { get; }

        int Top { get; set; }
        int Left { get; set; }
        int Height { get; set; }
        int Width { get; set; }

        float XUnitScaling { get; }
        float YUnitScaling { get; }

        /// <summary>
        /// Takes the shape as object, whereas the Shape property inherited from IExcelUserControl
        /// is typed as the interop Shape.
        /// </summary>
        void SetShape(object shape);

        void Initialise(bool usingCppControlShim);

        string Name { get; set; }

        void DeleteShape();

        void UpdateControlRectangleFromContainer();
    }

    /// <summary>
    /// Main interface for Excel functionality for custom controls ..
    /// </summary>
    [ComVisible(true), Guid("AF5D3352-024A-4113-990D-D11E286362A3"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelUserControl : IExcelUserControlEvents, IDisposable
    {
      void HideControl(bool blnHideShape);

      void ShowControl();

      void BeforeSave();

      void ForceRedraw();

      void Invalidate();

      void Refresh();

      void Update();

      void UpdateShapeLocation();

      Shape Shape { get; }

      bool PrintObject { get; set; }

      /// <summary>
      /// Uses the model Range type named by the alias at the top of the file, not the Excel interop
      /// Range, which the Microsoft.Office.Interop.Excel import would otherwise make ambiguous.
      /// </summary>
      Range TopLeftCell { get; }

      Range BottomRightCell { get; }

      Range AssociatedRange { get; }


    }

    /// <summary>
    /// Events that we're putting in the control ...
    /// </summary>
    [ComVisible(true), Guid("87EED1CA-6FB9-4F2F-813C-167EB2E42219"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelUserControlEvents
    {
        event MouseEventHandler MouseClick;
        event MouseEventHandler MouseDoubleClick;
        event EventHandler DataChanged;
        event EventHandler<LinkActivateRequiredEventArgs> LinkActivateRequired;

    }

    [ComVisible(true), Guid("17D6BA5B-DA9D-4A7A-9EE5-D9BAAC6FBD75"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelWPFContainer : IExcelResizeableControl, IWPFContainer
    {
        void ExcelResized(SizeF sizeF);
        void SetObjects(object wbs, object wb);
    }

    /// <summary>
    /// A small multiple chart embedded in a sheet, found by its Guid (ExcelDashboardHelper removes its shape when the
    /// chart moves onto a dashboard).
    /// </summary>
    public interface IExcelSmallMultiple : IExcelResizeableControl
    {
    }
}
