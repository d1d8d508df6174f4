/*
 * Accepts TCP connections on all interfaces and wraps each one in a TcpAgentHost. The host gets
 * the configured security token and, when one is named, a certificate. Accepts form a chain: each
 * AcceptConnection callback queues the next in its finally block until Stop closes the listener.
 * Hosts are kept in a list, guarded by locking it, until their ConnectionClosed event removes
 * them. The class also answers the agent's service-host calls: the lock state is a "locked" file
 * in the bin path. Restart and core update stop listening and launch the executable with "/rs" or
 * "/u".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.TcpAgentService
{
    internal sealed class TcpAgentListener : ITcpAgentServiceHost
    {
        private TcpListener listener;
        private List<TcpAgentHost> hosts = new List<TcpAgentHost>();

        public TcpAgentListener(int port)
        {
            this.listener = new TcpListener(IPAddress.Any, port);
        }

        public void Start()
        {
            // Up to 5 connections may wait in the backlog before being accepted.
            this.listener.Start(5);
            this.listener.BeginAcceptTcpClient(this.AcceptConnection, null);
        }

        public void Stop()
        {
            // Stop and the rearm in AcceptConnection lock the same object, so the listener cannot
            // close between the IsBound check and the next BeginAcceptTcpClient.
            lock( this.listener )
            {
                this.listener.Stop();
            }
        }

        private void AcceptConnection(IAsyncResult ar)
        {
            try
            {
                TcpClient tcpClient;
                try
                {
                    // After Stop, the pending accept completes here with an exception, which is
                    // logged before the finally block runs.
                    tcpClient = this.listener.EndAcceptTcpClient(ar);
                }
                catch( Exception ex )
                {
                    Logger.Error("Exception while accepting a connection: " + ex);
                    return;
                }

                Logger.Debug("Connection request from " + tcpClient.Client.RemoteEndPoint);
                lock( this.hosts )
                {
                    try
                    {
                        // The certificate name is read for each connection. A missing or empty
                        // value picks the constructor without a certificate.
                        string certName = TcpAgentConfig.CertificateName;
                        TcpAgentHost host;
                        if( string.IsNullOrEmpty(certName) )
                            host = new TcpAgentHost(tcpClient, this, TcpAgentConfig.SecurityToken);
                        else
                            host = new TcpAgentHost(tcpClient, this, TcpAgentConfig.SecurityToken, certName);

                        // The handler is attached before the host joins the list, so
                        // HandleConnectionClosed can remove it later.
                        host.ConnectionClosed += this.HandleConnectionClosed;

                        this.hosts.Add(host);
                    }
                    catch( Exception ex )
                    {
                        // A host that fails to build leaves the client closed here, and only the
                        // exception message is logged.
                        try
                        {
                            if( tcpClient != null )
                            {
                                tcpClient.Close();
                            }
                        }
                        catch
                        {
                        }

                        Logger.Error(ex.Message);
                    }
                }
            }
            finally
            {
                // Another accept is queued, even after an error, while the listener is still
                // listening; once Stop has closed it, none is. The lock keeps Stop from running
                // between the check and the call.
                lock( this.listener )
                {
                    if( this.listener.Server.IsBound )
                        this.listener.BeginAcceptTcpClient(this.AcceptConnection, null);
                }
            }
        }

        private void HandleConnectionClosed(object sender, EventArgs e)
        {
            lock( this.hosts )
            {
                // sender is the TcpAgentHost that raised ConnectionClosed. Remove does nothing if
                // it is no longer in the list.
                this.hosts.Remove((TcpAgentHost)sender);
            }
        }

        void ITcpAgentServiceHost.Restart()
        {
            this.RunUpdateScript(false);
        }
        string ITcpAgentServiceHost.GetPlatform()
        {
            return string.Empty;
        }
        string ITcpAgentServiceHost.GetRemoteExecutionStatus()
        {
            return string.Empty;
        }
        public string GetBinPath()
        {
            // Path.Combine with an empty second part returns the base directory, so the bin path
            // is the base directory unless a relative search path is set.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? "");
        }
        bool ITcpAgentServiceHost.IsLocked()
        {
            return File.Exists(Path.Combine(this.GetBinPath(), "locked"));
        }
        void ITcpAgentServiceHost.Lock()
        {
            File.WriteAllText(Path.Combine(this.GetBinPath(), "locked"), "Locked for update");
        }
        void ITcpAgentServiceHost.Unlock()
        {
            File.Delete(Path.Combine(this.GetBinPath(), "locked"));
        }
        void ITcpAgentServiceHost.CommitCoreUpdate()
        {
            this.RunUpdateScript(true);
        }

        /// <summary>
        /// Stops accepting new connections and launches a separate process that will stop this
        /// service, so the restart runs from outside it. For a core update, the copy of
        /// bmtcpagent.exe in _tmp runs with _tmp as its working directory, which is the folder
        /// UpdateService copies from. A plain restart runs the installed executable from the bin
        /// path.
        /// </summary>
        private void RunUpdateScript(bool updateCore)
        {
            this.Stop();

            string path = this.GetBinPath();
            if( updateCore )
            {
                path = Path.Combine(path, "_tmp");
            }

            string executable = Path.Combine(path, "bmtcpagent.exe");
            string args;
            if( updateCore )
            {
                args = "/u ";
            }
            else
            {
                args = "/rs ";
            }
            // Gives, for example, "/rs <service name> /p <this process id>", the form Program.Main
            // expects.
            args += string.Format("{0} /p {1}", TcpAgentConfig.ServiceName, Process.GetCurrentProcess().Id);

            var psi = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = path,
                UseShellExecute = false,
                Arguments = args
            };

            // The started process is not waited for. It stops this service and kills this process
            // if the process is still running after 5 seconds.
            Process.Start(psi);
        }
    }
}
