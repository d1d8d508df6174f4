/*
 * Reads agent settings from appSettings, using each property's own name as the key under the
 * "Agent." prefix, or "Core." for BaseWorkingDirectory; Port reads "Agent.Port", for example.
 * Values are read again on every access. Port throws when its setting is absent or not a number.
 */
using System.Configuration;
using System.Runtime.CompilerServices;

namespace Privobex.BuildMaster.Windows.TcpAgentService
{
    internal static class TcpAgentConfig
    {
        public static string ServiceName => AH.CoalesceString(Read(), "INEDOBMAGT");
        public static int Port => int.Parse(Read());
        public static string AgentExtensionsPath => Read();
        public static string SecurityToken => Read();
        public static string CertificateName => Read();
        public static string BaseWorkingDirectory => Read("Core");

        /// <summary>
        /// CallerMemberName fills key with the name of the property that calls Read.
        /// </summary>
        private static string Read(string scope = "Agent", [CallerMemberName]string key = null)
        {
            return ConfigurationManager.AppSettings[scope + "." + key];
        }
    }
}
