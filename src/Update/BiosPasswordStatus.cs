namespace Torritix.Asimov.Update
{
    /// <summary>
    /// Whether a BIOS password of one type is set.
    /// </summary>
    public enum BiosPasswordStatus
    {
        Unknown,
        PasswordNotSet,
        PasswordSet
    }
}
