/*
 * Windows service that hosts the TCP agent listener, also runnable from a console. Run sets the
 * system web proxy and the extension folders, then does one of two things. As a service, it hands
 * a new instance to the service control manager. Interactively, it starts an instance directly and
 * keeps the process alive, stopping the listener on Ctrl+C. Starting queues background removal of
 * the _tmp directory and the "locked" file, then listens on the configured port; stopping closes
 * that listener.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.TcpAgentService
{
    internal sealed class RemoteAgentService : ServiceBase
    {
        private TcpAgentListener listener;

        private RemoteAgentService()
        {
            this.ServiceName = TcpAgentConfig.ServiceName;
        }

        /// <summary>
        /// Uses the assembly's description attribute, falling back to its title and then to the
        /// configured service name. The installer uses this text as the service description.
        /// </summary>
        public static string ServiceDescription
        {
            get
            {
                var descriptionAttribute = GetAttribute<AssemblyDescriptionAttribute>();
                if( descriptionAttribute == null )
                {
                    var titleAttribute = GetAttribute<AssemblyTitleAttribute>();
                    if( titleAttribute != null )
                        return titleAttribute.Title;
                    else
                        return TcpAgentConfig.ServiceName;
                }
                else
                    return descriptionAttribute.Description;
            }
        }

        private static T GetAttribute<T>() where T : Attribute
        {
            return AhReflection.GetCustomAttribute<T>(typeof(RemoteAgentService).Assembly);
        }

        public static void Run(bool interactive)
        {
            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();

            // Extensions are loaded from the configured agent path, with the ExtTemp folder under
            // the core base working directory as their temporary location.
            ExtensionsManager.SetEnvironmentConfiguration(TcpAgentConfig.AgentExtensionsPath, Path.Combine(TcpAgentConfig.BaseWorkingDirectory, "ExtTemp"));

            if( interactive )
            {
                Console.WriteLine("BuildMaster TCP Agent Interactive Mode");
                Console.WriteLine();
                Logger.AddMessenger(new ConsoleMessenger());
                var instance = new RemoteAgentService();
                instance.ServiceStart();

                // Setting e.Cancel keeps Ctrl+C from ending the process, so after the listener
                // stops, the loop below keeps running.
                Console.CancelKeyPress += (s, e) =>
                {
                    Logger.Information("CANCEL detected. Stopping...");

                    instance.ServiceStop();

                    Logger.Information("Stopped.");
                    e.Cancel = true;
                };

                // The listener works through asynchronous callbacks, so this thread only keeps the
                // interactive process alive.
                while( true )
                {
                    Thread.Sleep(1000);
                }
            }
            else
            {
                ServiceBase.Run(new RemoteAgentService());
            }
        }

        private void ServiceStart()
        {
            // Both deletions run in the background and are retried when they fail.
            // Directory.Delete throws when _tmp does not exist, so that case ends as a logged
            // failure after 2 attempts 5 seconds apart.
            AgentTaskQueue.QueueTask(
                () =>
                {
                    var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_tmp");
                    Directory.Delete(tempDir, true);
                }, 2, 5000, "Delete _tmp directory");
            AgentTaskQueue.QueueTask(
                () =>
                {
                    var lockFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locked");
                    // Removes the "locked" file that ITcpAgentServiceHost.Lock writes, so the
                    // agent starts unlocked. File.Delete does not throw when the file is absent.
                    File.Delete(lockFile);
                }, 5, 1000, "Delete lock file");

            listener = new TcpAgentListener(TcpAgentConfig.Port);
            listener.Start();
        }

        private void ServiceStop()
        {
            Logger.Debug("Closing ServiceHost...");
            this.listener.Stop();
            Logger.Information("ServiceHost Closed.");
        }

        protected override void OnStart(string[] args)
        {
            this.ServiceStart();
        }

        protected override void OnStop()
        {
            this.ServiceStop();
        }
    }
}
