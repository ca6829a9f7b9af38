using System.Diagnostics;

namespace TalmeVio.Identity.Dorrilia
{
    public class CustomersResponse
    {
        public Customer[] customers;
    }

    [DebuggerDisplay("{customerName} - ({customerGuid})")]
    public class Customer
    {
        public string customerGuid;
        public string customerName;
        public bool selectedCustomer;
        public bool defaultCustomer;

        public Region region;
    }

    public class Region
    {
        public string subdomain;
        public string rootDomain;
    }
}
