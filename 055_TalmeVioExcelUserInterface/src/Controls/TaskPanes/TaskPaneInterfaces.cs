/*
 * Declares the COM-visible dual interfaces through which the host calls the task pane controls:
 * one base with three members, and one interface per pane type that inherits it and adds nothing.
 * Dual interfaces can be called both through the vtable and through IDispatch late binding.
 */
using System.Runtime.InteropServices;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    /// <summary>
    /// COM default interfaces of the task pane controls: what the host calls on a pane it has
    /// created (the CustomTaskPaneBase members).
    /// </summary>
    [ComVisible(true), Guid("4AD26482-612D-4C8B-8F34-A5B610AFA233"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICustomTaskPaneBase
    {
        void Initialise(int dockPosition);
        void DockPositionStateChanged(int dockPosition);
        void Clear();
    }

    /// <summary>
    /// Each empty interface gives one pane type its own COM identity with the shared members; COM
    /// clients bind to the fixed GUID, so changing it breaks them.
    /// </summary>
    [ComVisible(true), Guid("87F96CB6-F8DA-4D1F-8D8D-BFB3EC53986A"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IContainerPane : ICustomTaskPaneBase { }

    [ComVisible(true), Guid("ED214F03-6FF8-41DC-B9C7-3EE7944B9088"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITablePane : ICustomTaskPaneBase { }

    [ComVisible(true), Guid("06AEB692-7AF3-468D-A9A9-9D78C64A5A72"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISmallMultiplePane : ICustomTaskPaneBase { }

    [ComVisible(true), Guid("8CFCCC46-2C8E-4AE0-B05D-F36E1FCE7BEC"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IWPFTaskPane : ICustomTaskPaneBase { }

    [ComVisible(true), Guid("891741B0-3DFB-4958-9CE0-2657EF7E0FDD"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICommentsPane : ICustomTaskPaneBase { }

    [ComVisible(true), Guid("343395EF-1243-4B0F-B35B-9A61B0DCA490"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMessagePane : ICustomTaskPaneBase { }

    [ComVisible(true), Guid("194DAA1E-0C43-472F-87FE-2918AC52D264"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISmallMultipleTablePane : ICustomTaskPaneBase { }

    [ComVisible(true), Guid("5EECE16F-4014-4DD1-A6D9-42CBB9CB3108"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITreemapCubePane : ICustomTaskPaneBase { }
}
