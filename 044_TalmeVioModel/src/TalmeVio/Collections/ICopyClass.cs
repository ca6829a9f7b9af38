namespace TalmeVio.Collections
{
    /// <summary>
    /// A class that can make a copy of itself.
    /// </summary>
    public interface ICopyClass<T>
    {
        T GetCopy();
    }
}
