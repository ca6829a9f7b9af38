namespace TalmeVio.Data.CubeBuilder.Properties
{
    /// <summary>
    /// The cube builder's resources: the blank Analysis Services local cube files (2005 and 2008 formats) that a new
    /// local cube is written over. They are binaries of Analysis Services and are not shipped, so reading one throws
    /// MissingManifestResourceException.
    /// </summary>
    internal static class Resources
    {
        private static readonly global::System.Resources.ResourceManager ResourceManager =
            new global::System.Resources.ResourceManager("TalmeVio.Data.CubeBuilder.Properties.Resources", typeof(Resources).Assembly);

        internal static byte[] AS2005Blank => (byte[])ResourceManager.GetObject("AS2005Blank");

        internal static byte[] AS2008Blank => (byte[])ResourceManager.GetObject("AS2008Blank");
    }
}
