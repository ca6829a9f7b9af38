namespace TalmeVio
{
    public static class BooleanExtensions
    {
        /// <summary>The negation of the value, for reading at the end of a call chain.</summary>
        public static bool Not(this bool value)
        {
            return !value;
        }
    }
}
