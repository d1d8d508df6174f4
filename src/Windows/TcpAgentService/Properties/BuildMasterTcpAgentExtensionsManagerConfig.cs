/*
 * Gives the extensions manager two directories: the agent's configured extensions path, and a
 * temporary folder beneath the core base working directory.
 */
using System.IO;
using Privobex.BuildMaster.Configuration;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Windows.TcpAgentService.Properties
{
    internal sealed class BuildMasterTcpAgentExtensionsManagerConfig : IExtensionsManagerHost
    {
        public string ExtensionsPath
        {
           get { return TcpAgentConfig.AgentExtensionsPath; }
        }
        public string ExtensionsTempPath
        {
            // Computed on every read, e.g. base C:\Work gives C:\Work\ExtTemp.
            get { return Path.Combine(CoreConfig.BaseWorkingDirectory, "ExtTemp"); }
        }
    }
}
