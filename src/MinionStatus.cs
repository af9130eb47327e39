namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// The agent's state as the status line shows it.
    /// </summary>
    public enum MinionStatus
    {
        Unknown,
        Disabled,
        Disconnected,
        Connected,
        NotApproved,
        Enabled,
    }
}
