/*
 * Answers commands from one connected server over a plain or TLS stream. The public constructors
 * differ only in how that stream is built, and the TLS one finishes its handshake on the caller's
 * thread. Both then reach the private constructor, which starts Serve on a background thread.
 * Serve checks the token once, then loops: it reads a command, lets Execute map the name to one
 * ITcpAgentServiceHost call, and writes the answer. An IOException, such as the
 * EndOfStreamException a disconnect causes, ends the loop, and the client is closed and
 * ConnectionClosed raised.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    /// <summary>
    /// Serves one server connection on a background thread: the client sends the security token,
    /// then command names, and each command is answered with a bool (it ran) and a string (its
    /// result or error message).
    /// </summary>
    public sealed class TcpAgentHost
    {
        private readonly TcpClient tcpClient;
        private readonly ITcpAgentServiceHost host;
        private readonly string securityToken;
        private readonly Stream stream;

        public TcpAgentHost(TcpClient tcpClient, ITcpAgentServiceHost host, string securityToken)
            : this(tcpClient, host, securityToken, tcpClient.GetStream())
        {
        }

        public TcpAgentHost(TcpClient tcpClient, ITcpAgentServiceHost host, string securityToken, string certificateName)
            : this(tcpClient, host, securityToken, Authenticate(tcpClient, certificateName))
        {
        }

        private TcpAgentHost(TcpClient tcpClient, ITcpAgentServiceHost host, string securityToken, Stream stream)
        {
            this.tcpClient = tcpClient;
            this.host = host;
            // A null token is compared as an empty string, so Serve never compares against null,
            // and a client that sends an empty string is then accepted.
            this.securityToken = securityToken ?? string.Empty;
            this.stream = stream;
            // IsBackground keeps this thread from holding the process open when the agent exits.
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public event EventHandler ConnectionClosed;

        /// <summary>
        /// Authenticates as the TLS server with the certificate of that subject name from the local
        /// machine's personal store; throws when the store has none.
        /// </summary>
        private static Stream Authenticate(TcpClient tcpClient, string certificateName)
        {
            X509Certificate2Collection certificates;
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // With validOnly false, matches are returned whatever their validity, so an
                // expired or untrusted certificate is still used; with several matches, the first
                // is taken below.
                certificates = store.Certificates.Find(X509FindType.FindBySubjectName, certificateName, false);
            }
            finally
            {
                store.Close();
            }

            if( certificates.Count == 0 )
                throw new InvalidOperationException("Certificate not found in the local machine's personal store: " + certificateName);

            var sslStream = new SslStream(tcpClient.GetStream());
            // This blocks until the client completes its side of the handshake, so a caller must
            // already have the client's authentication under way. If it throws, no thread is
            // started and the TcpClient is left to the caller.
            sslStream.AuthenticateAsServer(certificates[0]);
            return sslStream;
        }

        private void Serve()
        {
            try
            {
                var reader = new BinaryReader(this.stream, Encoding.UTF8);
                var writer = new BinaryWriter(this.stream, Encoding.UTF8);
                // A wrong token skips the loop and sends nothing; the finally block closes the
                // connection, which the client sees as end of stream.
                if( reader.ReadString() == this.securityToken )
                {
                    while( true )
                    {
                        string command = reader.ReadString();
                        try
                        {
                            // An exception from Execute, including the one for an unknown command,
                            // is answered with false and its message, and the loop goes on to the
                            // next command.
                            string result = this.Execute(command);
                            writer.Write(true);
                            writer.Write(result);
                        }
                        catch( Exception ex )
                        {
                            writer.Write(false);
                            writer.Write(ex.Message);
                        }

                        // Flushing sends each answer at once; the client reads the bool and the
                        // string before it sends the next command.
                        writer.Flush();
                    }
                }
            }
            catch( IOException )
            {
            }
            finally
            {
                this.tcpClient.Close();
                this.ConnectionClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        private string Execute(string command)
        {
            switch( command )
            {
                case "Restart":
                    this.host.Restart();
                    return string.Empty;
                case "GetPlatform":
                    return this.host.GetPlatform();
                case "GetRemoteExecutionStatus":
                    return this.host.GetRemoteExecutionStatus();
                case "GetBinPath":
                    return this.host.GetBinPath();
                case "IsLocked":
                    return this.host.IsLocked().ToString();
                case "Lock":
                    this.host.Lock();
                    return string.Empty;
                case "Unlock":
                    this.host.Unlock();
                    return string.Empty;
                case "CommitCoreUpdate":
                    this.host.CommitCoreUpdate();
                    return string.Empty;
                default:
                    throw new NotSupportedException("Unknown command: " + command);
            }
        }
    }
}
