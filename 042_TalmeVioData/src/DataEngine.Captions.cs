namespace TalmeVio.Data
{
    public partial class DataEngine
    {
        /// <summary>
        /// When a dimension, hierarchy, level or member has no caption, its name is shown instead.
        /// Applies to every Analysis Services accessor of the process.
        /// </summary>
        public static bool UseIndexNameAsCaption
        {
            get => AnalysisServices.DataAccessorBase.UseIndexNameAsCaption;
            set => AnalysisServices.DataAccessorBase.UseIndexNameAsCaption = value;
        }
    }
}
