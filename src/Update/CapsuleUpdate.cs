namespace Torritix.Asimov.Update
{
    /// <summary>
    /// The CurrentValue of the BIOS attribute CapsuleFirmwareUpdate; Unknown when it can't be read.
    /// </summary>
    public enum CapsuleUpdate
    {
        Unknown,
        Enabled,
        Disabled
    }
}
