/// <summary>
/// Declares an internal class with no fields and a public constructor that does nothing.
/// </summary>
internal class ILLicenseModule
{
    public ILLicenseModule()
    {
    }
}
