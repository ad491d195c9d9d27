namespace Torritix.Asimov.Update
{
    /// <summary>
    /// The CurrentValue of the BIOS attribute PasswordBypass; Unknown when it can't be read.
    /// </summary>
    public enum BypassPassword
    {
        Unknown,
        Disabled,
        RebootBypass,
        ResumeBypass,
        RebootAndResumeBypass
    }
}
