namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// One row of the failover list as the window sees it.
    /// </summary>
    public interface IMasterFailoverOption
    {
        string Name { get; }

        bool CanDelete { get; }

        bool CanMoveUp { get; }
    }
}
