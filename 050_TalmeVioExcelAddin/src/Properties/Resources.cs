using System.Drawing;
using System.Globalization;
using System.Resources;

namespace TalmeVio.Excel.Addin.Properties
{
    /// <summary>
    /// The add-in's resources: the ribbon and gallery images (GridStyle0..2 and the menu images, looked up by key) and the
    /// white-label form icons. The image files are not in the repository, so every image is a blank placeholder and every
    /// icon the system's application icon.
    /// </summary>
    internal static class Resources
    {
        internal static ResourceManager ResourceManager { get; } = new PlaceholderResourceManager();

        internal static Icon DorriliaIcon => SystemIcons.Application;
        internal static Icon TGKIcon => SystemIcons.Application;
        internal static Icon norroMexIcon => SystemIcons.Application;
        internal static Icon NorsanoIcon => SystemIcons.Application;
        internal static Icon TimeXIcon => SystemIcons.Application;
        internal static Icon ZenlaVelIcon => SystemIcons.Application;
        internal static Icon ProntoIcon => SystemIcons.Application;
        internal static Icon bratevioIcon => SystemIcons.Application;
        internal static Icon Apollo => SystemIcons.Application;
        internal static Icon ClearviewIcon => SystemIcons.Application;
        internal static Icon telnorio => SystemIcons.Application;
        internal static Icon IxneliaIcon => SystemIcons.Application;
        internal static Icon BritevioIcon => SystemIcons.Application;

        private sealed class PlaceholderResourceManager : ResourceManager
        {
            public override object GetObject(string name, CultureInfo culture) => new Bitmap(32, 32);

            public override string GetString(string name, CultureInfo culture) => null;
        }
    }
}
