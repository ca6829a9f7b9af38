// Stand-in for the Office shared object model (office.dll, Microsoft.Office.Core): the ribbon and custom task pane
// contracts an add-in implements and is handed, with plain in-memory objects playing the Office side.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
        dynamic Context { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
        void ActivateTab(string ControlID);
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface ICustomTaskPaneConsumer
    {
        void CTPFactoryAvailable(ICTPFactory CTPFactoryInst);
    }

    public interface ICTPFactory
    {
        CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow = null);
    }

    /// <summary>A ribbon button or menu item as the host hands it to a callback.</summary>
    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, string tag = null, object context = null) { Id = id; Tag = tag; Context = context; }
        public string Id { get; }
        public string Tag { get; }
        public dynamic Context { get; }
    }

    /// <summary>The host's ribbon: records what the add-in asked to refresh or show.</summary>
    public class RibbonUI : IRibbonUI
    {
        public List<string> Invalidated { get; } = new List<string>();
        public string ActiveTab { get; private set; }
        public void Invalidate() => Invalidated.Add("*");
        public void InvalidateControl(string ControlID) => Invalidated.Add(ControlID);
        public void ActivateTab(string ControlID) => ActiveTab = ControlID;
    }

    /// <summary>The host's task pane factory: makes each pane's content from its ProgID's registered type.</summary>
    public class CTPFactory : ICTPFactory
    {
        public List<CustomTaskPane> Panes { get; } = new List<CustomTaskPane>();
        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow = null)
        {
            var type = Type.GetTypeFromProgID(CTPAxID);
            var pane = new CustomTaskPane { Title = CTPTitle, ContentControl = type == null ? null : Activator.CreateInstance(type) };
            Panes.Add(pane);
            return pane;
        }
    }

    public delegate void _CustomTaskPaneEvents_VisibleStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);
    public delegate void _CustomTaskPaneEvents_DockPositionStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);

    public partial class CustomTaskPane
    {
        private bool _visible;
        private MsoCTPDockPosition _dock = MsoCTPDockPosition.msoCTPDockPositionRight;
        public string Title { get; internal set; }
        public dynamic ContentControl { get; internal set; }
        public int Width { get; set; } = 300;
        public int Height { get; set; } = 400;
        public bool Visible { get => _visible; set { if (_visible != value) { _visible = value; VisibleStateChange?.Invoke(this); } } }
        public MsoCTPDockPosition DockPosition { get => _dock; set { if (_dock != value) { _dock = value; DockPositionStateChange?.Invoke(this); } } }
        public event _CustomTaskPaneEvents_VisibleStateChangeEventHandler VisibleStateChange;
        public event _CustomTaskPaneEvents_DockPositionStateChangeEventHandler DockPositionStateChange;
        public void Delete() => Visible = false;
    }
}
