using System;

using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Model
{
    /// <summary>	Interface for license check. 	</summary>
    public interface ILicenseCheck
    {
        /// <summary>
        /// Checks if the give conn type and resolver types can be used;
        /// </summary>
        /// <param name="connectionType">defines the conn type (OLAP, ADO) or (SQL)</param>
        /// <param name="resolverType">defines the flavour of the conn type (powerpivot/jet/etc)</param>
        /// <param name="authType">defines the authentication type (integrated/non-integrated)</param>
        /// <returns>true if the license allows you to use this</returns>
        bool CanConnect(object connectionType, ResolverTypes resolverType = ResolverTypes.None,
            AuthenticationTypes authType = AuthenticationTypes.UsernamePassword);

        /// <summary>
        /// True if the product is a runtime only
        /// </summary>
        bool IsRuntimeOnly { get; }
        
        /// <summary>
        /// True if the product has the ability to create offline cubes
        /// </summary>
        bool CanCreateOfflineCube { get; }
        
        /// <summary>
        /// True if the product is a pivotview viewer only
        /// </summary>
        bool IsPivotviewViewer { get; }
        
        /// <summary>
        /// Gets the white label type for the License when using white label versions of pivotview
        /// </summary>
        string WhiteLabelType { get; }
        
        /// <summary>
        /// Gets whether the license is internal or not. This flag determines whether the SpreadsheetGear object displays an additional menu item allowing you to see the build #
        /// </summary>
        bool IsInternal { get; }
        
        /// <summary>
        /// Gets whether the license is for TM1Vis or not. This may be used to enable / disable certain features for TM1Vis.
        /// </summary>
        bool IsTM1VisAddin { get; }

        /// <summary>
        /// Gets whether the license is an Evaluation license or not. This may be used to enable / disable certain features for Evaluation versions.
        /// </summary>
        bool IsEvaulation { get; }

        /// <summary>
        /// True if the user has the ability to use maps
        /// </summary>
        bool CanMap { get; }

        /// <summary>
        /// String representing the map type to use
        /// </summary>
        string MapType { get; }

        /// <summary>
        /// The general API key to use for map data requests
        /// </summary>
        string MapGeneralAPIKey { get; }

        /// <summary>
        /// The geocoding API key to use for geocoding map data requests
        /// </summary>
        string MapGeocodingAPIKey { get; }
    }
}
