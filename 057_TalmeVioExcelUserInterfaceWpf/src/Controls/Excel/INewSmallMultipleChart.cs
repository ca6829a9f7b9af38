/*
 * Extends ISmallMultipleChart with design-mode state, a selected design element name and its
 * change and resize events, plus formats, rendered objects, images taken with an integer factor
 * and optional hidden labels, and highlight clearing.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    public interface INewSmallMultipleChart: ISmallMultipleChart
    {
        event EventHandler DesignElementChanged;
        event EventHandler DesignElementResized;
        
        bool IsDesignMode {get; set;}
        string SelectedDesignElement {get;set;}
        NewSmallmultipleView.SmallMultipleFormats Formats {get;}
        
        Task<TalmeVio.View.Charting.Json.RenderedObjects.SmallMultipleChart> GetRenderedObjects();
        Image GetImage(int factor, bool hideLabels);
        Task<Image> GetImageAsync(int factor, bool hideLabels);
        Task ClearHighlights();
    }
}
