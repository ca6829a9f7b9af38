namespace TalmeVio.ViewModel.Interfaces
{
    // Hosted (WPF / Vue) task pane controls that ContainerPane asks the service provider for.

    public interface IGridReactPane : IGridTaskPane { }

    public interface IChatGPTPane : IGridTaskPane { }

    public interface IVueDynamicChartTaskPane : IDynamicChartTaskPane { }

    public interface ISmallMultipleTaskPane : ISmallMultipleTaskPaneCommon { }

    public interface ITableSmallMultipleTaskPane : ISmallMultipleTaskPaneCommon { }
}
