namespace TalmeVio.Data.Cache
{
    /// <summary>
    /// The cache policy of one schema rowset: how it is shared and how many entries it may hold
    /// (-1 for no limit, 0 when caching is off).
    /// </summary>
    public class PolicyItem
    {
        public PolicyItem(int capacity, PolicyTypes policyType)
        {
            Capacity = capacity;
            PolicyType = policyType;
        }

        public int Capacity { get; }

        public PolicyTypes PolicyType { get; }
    }
}
