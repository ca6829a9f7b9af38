using TalmeVio;
using TalmeVio.Data;

namespace TalmeVio.Data.AnalysisServices
{
    /// <summary>
    /// Settings passed to a CubeBuilder
    /// </summary>   
    public class CubeBuilderSettings
    {
        /// <summary>
        /// Path of the cube being output
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Path of the shared cache cube if using shared cache
        /// </summary>     
        public string SharedCachePath { get; set; }
        /// <summary>
        /// Whether to use caching or not
        /// </summary>       
        public bool UseCache => !SharedCachePath.IsNullOrEmpty();
        /// <summary>
        /// Which text driver to use to read text files
        /// </summary>
        public TextDrivers TextDriver { get; set; } = TextDrivers.MicrosoftAceOledb12;
        /// <summary>
        /// Whether to check the text driver specified is registered
        /// </summary>
        public bool CheckTextDriverIsRegistered { get; set; } = true;
    }
}
