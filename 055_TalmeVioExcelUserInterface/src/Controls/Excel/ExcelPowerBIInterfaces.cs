/*
 * Declares three pairs of COM-visible dual interfaces, one pair each for the dashboard, the report
 * and the tile. In each pair, the default interface derives from IExcelPowerBIDisplayObject and
 * the events interface derives from IExcelPowerBIDisplayObjectEvents. Each Guid attribute fixes
 * the interface's COM identity, so changing one changes the identity it is registered and found
 * under.
 */
using System.Runtime.InteropServices;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    // COM default and source interfaces of the Power BI display objects; each adds nothing to the
    // display object's own interfaces.

    [ComVisible(true), Guid("CF7B1747-FD56-4E79-B210-00DF523D3B8C"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPowerBIDashboard : IExcelPowerBIDisplayObject { }

    /// <summary>
    /// Being dual, each interface can be called both through its vtable and by late binding through
    /// IDispatch.
    /// </summary>
    [ComVisible(true), Guid("A3FF9E1B-0303-44DF-98D0-8786B0561AD7"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPowerBIDashboardEvents : IExcelPowerBIDisplayObjectEvents { }

    [ComVisible(true), Guid("F397080C-EFD4-47DE-8470-D3069FED5CBE"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPowerBIReport : IExcelPowerBIDisplayObject { }

    [ComVisible(true), Guid("41AB2890-A74E-4232-AB0B-F4A5444F8F4F"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPowerBIReportEvents : IExcelPowerBIDisplayObjectEvents { }

    /// <summary>
    /// The tile pair follows the same pattern as the dashboard and report pairs above.
    /// </summary>
    [ComVisible(true), Guid("B612AFB2-FD8C-4829-948E-54BEE0007B7E"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPowerBITile : IExcelPowerBIDisplayObject { }

    [ComVisible(true), Guid("4DEA27D0-4CC0-43C8-A2FE-B2BA99339C97"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExcelPowerBITileEvents : IExcelPowerBIDisplayObjectEvents { }
}
