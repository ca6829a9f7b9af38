namespace TalmeVio.Model.Charting.JSCharting
{
    /// <summary>	The JavaScript charting libraries a chart can be drawn with.	</summary>
    public enum ChartProviders
    {
        JSCharting = 0,
        ChartJS,
        CanvasJS,
        Plotly,
        Fusion
    }
}
