using System;
using System.Windows.Forms.Integration;
using TalmeVio.ViewModel.HostedControls;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// Hosts one of the WinForms editing controls (055) in a WPF window or task pane. <see cref="ControlType"/> says which;
    /// the control is resolved from the service provider when the host is first loaded, and its DataChanged is passed on.
    /// </summary>
    public class HostedControl : WindowsFormsHost
    {
        public HostedControl()
        {
            Loaded += (s, e) => CreateControl();
        }

        /// <summary>
        /// Which control is hosted; set before the host is loaded (the markup sets it).
        /// </summary>
        public ControlType ControlType { get; set; } = ControlType.Dimension;

        /// <summary>
        /// The hosted control; null until the host has been loaded.
        /// </summary>
        public IHostedControl Control => Child as IHostedControl;

        public event EventHandler<EventArgs<object[]>> DataChanged;

        /// <summary>
        /// Makes the hosted control read its data again after the bound view model changed as a whole.
        /// </summary>
        public void UpdateDataContext()
        {
            (Control as IDimension)?.UpdateProperties();
            (Control as IAxisTreeview)?.UpdateTreeView();
        }

        private void CreateControl()
        {
            if (Child != null)
                return;
            IHostedControl control;
            switch (ControlType)
            {
                case ControlType.AxisTreeview: control = ServiceProvider.Current.GetInstance<IAxisTreeview>(); break;
                case ControlType.AxisTreeviewWithFilter: control = ServiceProvider.Current.GetInstance<IAxisTreeviewWithFilter>(); break;
                case ControlType.SingleDimensionAxis: control = ServiceProvider.Current.GetInstance<ISingleDimensionAxis>(); break;
                case ControlType.GradientPicker: control = ServiceProvider.Current.GetInstance<IGradientPicker>(); break;
                default: control = ServiceProvider.Current.GetInstance<IDimension>(); break;
            }
            control.IsHosted = true;
            control.DataChanged += (s, e) => DataChanged?.Invoke(this, e);
            Child = (System.Windows.Forms.Control)control;
        }
    }
}
