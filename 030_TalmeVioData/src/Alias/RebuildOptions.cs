/*
 * Two shared option sets for rebuilds: Full turns on both object and level rebuilding,
 * DontValidateObjects only level rebuilding; the private constructor allows no others.
 */
namespace TalmeVio.Data.Alias
{
    public class RebuildOptions
    {
        public bool RebuildObjects { get; private set; }
        public bool RebuildLevels { get; private set; }

        static public RebuildOptions Full = new RebuildOptions(true, true);
        static public RebuildOptions DontValidateObjects = new RebuildOptions(false, true);

        private RebuildOptions(bool doObjs, bool doLevels)
        {
            RebuildObjects = doObjs;
            RebuildLevels = doLevels;
        }
    }
}
