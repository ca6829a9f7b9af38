namespace TalmeVio.Model
{
    /// <summary>
    /// An object with a place in a user-defined order.
    /// </summary>
    public interface IOrderable
    {
        int Order { get; set; }
    }
}
