namespace TalmeVio.Model
{
    /// <summary>
    /// Whether a permission is granted; Unset leaves it to the level above.
    /// </summary>
    public enum PermissionAllowed
    {
        Unset,
        Allowed,
        Denied,
        SaveToExcelFixed
    }
}
