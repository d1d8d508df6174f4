using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Privobex.BuildMaster.Windows.TcpAgentService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Helpers that run the built agent and talk to it as the server does.
    /// </summary>
    internal static class Agent
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Copies the built agent into a new folder under the test output, with a config of its own
        /// on that port.
        /// </summary>
        public static string CopyOutput(int port)
        {
            var source = AppDomain.CurrentDomain.BaseDirectory;
            string dir = Path.Combine(source, "agents", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach( var file in new[] { "bmtcpagent.exe", "Privobex.BuildMaster.Extensibility.dll", "Privobex.Stubs.dll" } )
            {
                File.Copy(Path.Combine(source, file), Path.Combine(dir, file));
            }

            File.WriteAllText(Path.Combine(dir, "bmtcpagent.exe.config"), string.Format(
                "<configuration><appSettings><add key=\"Agent.Port\" value=\"{0}\" /><add key=\"Agent.SecurityToken\" value=\"{1}\" /><add key=\"Core.BaseWorkingDirectory\" value=\".\" /></appSettings></configuration>",
                port, TcpAgentConfig.SecurityToken));
            return dir;
        }

        /// <summary>
        /// Starts a program with its output on this process's own, not on a pipe.
        /// </summary>
        public static Process Start(string fileName, string arguments)
        {
            return Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// Connects to the agent on that port once it listens, and sends the token.
        /// </summary>
        public static TcpClient Connect(int port, string token = null)
        {
            for( int attempt = 0; ; attempt++ )
            {
                try
                {
                    var client = new TcpClient("127.0.0.1", port);
                    new BinaryWriter(client.GetStream()).Write(token ?? TcpAgentConfig.SecurityToken);
                    return client;
                }
                catch( SocketException ) when( attempt < 100 )
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Sends a command and returns its answer; ran tells whether the command ran.
        /// </summary>
        public static string Send(Stream stream, string command, out bool ran)
        {
            new BinaryWriter(stream).Write(command);
            var reader = new BinaryReader(stream);
            ran = reader.ReadBoolean();
            return reader.ReadString();
        }

        public static string Send(Stream stream, string command)
        {
            bool ran;
            string answer = Send(stream, command, out ran);
            Assert.True(ran, answer);
            return answer;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var stopwatch = Stopwatch.StartNew();
            while( !condition() )
            {
                if( stopwatch.Elapsed.TotalSeconds > seconds )
                    return false;
                Thread.Sleep(200);
            }

            return true;
        }
    }
}
