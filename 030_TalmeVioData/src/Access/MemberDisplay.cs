/*
 * Tests whether every bit of a MemberDisplayInfo flag mask is set in a value.
 */
namespace TalmeVio.Data.Access
{
    public static class MemberDisplay
    {
        public static bool IsFlagSet(MemberDisplayInfo Value, MemberDisplayInfo CheckFlag)
        {
            return (Value & CheckFlag) == CheckFlag;
        }
    }
}
