/*
 * Runs a real TcpAgentListener on a free port for each test and talks to it over loopback as a
 * server would. The tests cover lock and unlock, a wrong token, an unknown command, and a
 * TcpAgentHost served over TLS with a certificate named from the machine's personal store.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using Privobex.BuildMaster.Windows.TcpAgentService;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    public sealed class ListenerTests : IDisposable
    {
        private readonly int port = Agent.FreePort();
        private readonly TcpAgentListener listener;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own listener and port,
        /// which Dispose stops.
        /// </summary>
        public ListenerTests()
        {
            this.listener = new TcpAgentListener(this.port);
            this.listener.Start();
        }

        public void Dispose()
        {
            this.listener.Stop();
        }

        [Fact]
        public void ServesLockUnlockAndBinPath()
        {
            using( var client = Agent.Connect(this.port) )
            {
                var stream = client.GetStream();
                Agent.Send(stream, "Lock");
                Assert.Equal("True", Agent.Send(stream, "IsLocked"));
                // The lock is kept as a file named locked in the bin path.
                Assert.True(File.Exists(Path.Combine(this.listener.GetBinPath(), "locked")));
                Agent.Send(stream, "Unlock");
                Assert.Equal("False", Agent.Send(stream, "IsLocked"));
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, Agent.Send(stream, "GetBinPath"));
            }
        }

        [Fact]
        public void AWrongTokenClosesTheConnection()
        {
            using( var client = Agent.Connect(this.port, "wrong-token") )
            {
                client.GetStream().ReadTimeout = 5000;
                // Read returning 0 means the agent closed the socket without answering; the
                // timeout turns a hang into an IOException.
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
            }
        }

        [Fact]
        public void AnUnknownCommandIsAnsweredAndTheConnectionGoesOn()
        {
            using( var client = Agent.Connect(this.port) )
            {
                bool ran;
                // The answer is the NotSupportedException message, which names the command.
                Assert.Contains("Format", Agent.Send(client.GetStream(), "Format", out ran));
                Assert.False(ran);
                Assert.Equal(string.Empty, Agent.Send(client.GetStream(), "GetRemoteExecutionStatus"));
            }
        }

        [Fact]
        public async Task ServesOverTlsWithTheNamedCertificate()
        {
            string pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmtcpagent-test.pfx");
            // Adds the test certificate to the local machine's personal store, where Authenticate
            // looks for it.
            Agent.Start("certmgr", "-add -c -m -p test My " + pfx).WaitForExit();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                int serverPort = ((IPEndPoint)server.LocalEndpoint).Port;
                using( var client = new TcpClient("127.0.0.1", serverPort) )
                using( var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true) )
                {
                    // The client handshake is started first because the TcpAgentHost constructor
                    // blocks in AuthenticateAsServer until the client answers; awaiting it
                    // afterwards avoids a deadlock.
                    var authentication = ssl.AuthenticateAsClientAsync("bmtcpagent-test");
                    new TcpAgentHost(server.AcceptTcpClient(), this.listener, TcpAgentConfig.SecurityToken, "bmtcpagent-test");
                    await authentication;
                    new BinaryWriter(ssl).Write(TcpAgentConfig.SecurityToken);
                    Assert.Equal(string.Empty, Agent.Send(ssl, "GetPlatform"));
                }

                using( var client = new TcpClient("127.0.0.1", serverPort) )
                using( var accepted = server.AcceptTcpClient() )
                {
                    // The constructor throws before the SslStream is made and before any thread
                    // exists, so nothing answers on this connection.
                    Assert.Throws<InvalidOperationException>(() => new TcpAgentHost(accepted, this.listener, TcpAgentConfig.SecurityToken, "no-such-certificate"));
                }
            }
            finally
            {
                server.Stop();
                // The certificate is removed even when a check fails, so the next run can add it
                // again.
                Agent.Start("certmgr", "-del -c -m My bmtcpagent-test").WaitForExit();
            }
        }
    }
}
