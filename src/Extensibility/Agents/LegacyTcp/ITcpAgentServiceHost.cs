namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    /// <summary>
    /// The commands that a connected server may send to the agent service.
    /// </summary>
    public interface ITcpAgentServiceHost
    {
        void Restart();
        string GetPlatform();
        string GetRemoteExecutionStatus();
        string GetBinPath();
        bool IsLocked();
        void Lock();
        void Unlock();
        void CommitCoreUpdate();
    }
}
