/*
 * Entry point of the agent executable, which picks a mode from its command line. "/s" runs the
 * agent as a Windows service. "/u" and "/rs", each followed by a service name and "/p" with a
 * process id, are helper modes that TcpAgentListener.RunUpdateScript starts. They stop the
 * service, wait for its process or kill it, and start the service again; "/u" first copies the
 * .dll and .exe files of its working directory into the parent directory. Any other command line
 * goes to the console-action framework, which offers Install, Uninstall and Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Privobex.ConsoleUtilities;
using Privobex.WindowsServices;

namespace Privobex.BuildMaster.Windows.TcpAgentService
{
    public sealed class Program : ConsoleApplicationBase
    {
        public static int Main(string[] args)
        {
            int index;
            // "/s" is checked first, so it wins over any other switch on the same command line.
            if( (index = Array.IndexOf(args, "/s")) >= 0 )
            {
                RemoteAgentService.Run(false);
                return 0;
            }
            else if( ((index = Array.IndexOf(args, "/u")) >= 0) || ((index = Array.IndexOf(args, "/rs")) >= 0) )
            {
                // index now points at "/u" if present, otherwise at "/rs". The value after that
                // switch is the service name.
                int pidIndex = Array.IndexOf(args, "/p");
                if( pidIndex < 0 )
                {
                    Console.Error.WriteLine("Missing argument: /p [processId]");
                    return -1;
                }

                // A missing value after the switch or after "/p" throws IndexOutOfRangeException,
                // and a non-numeric process id makes int.Parse throw FormatException.
                string serviceName = args[index + 1];
                int processId = int.Parse(args[pidIndex + 1]);

                // Only the switch found at index decides between update and restart. When both are
                // given, "/u" wins because it is searched first.
                if( args[index] == "/u" )
                {
                    return UpdateService(serviceName, processId);
                }
                else
                {
                    return RestartService(serviceName, processId);
                }
            }

            return RunConsoleApplication<Program>(args);
        }

        protected override ConsoleAction[] GetActions()
        {
            // Install takes User and Password arguments; User is declared with "LocalSystem" as
            // its value when none is given.
            return new[] 
            {
                new ConsoleAction("Install", "Installs the BuildMaster agent service", this.InstallService, new ConsoleArgument("User", "User name of the service account", "LocalSystem", false), new ConsoleArgument("Password", "Password of the service account", false)),
                new ConsoleAction("Uninstall", "Uninstalls the BuildMaster agent service", this.UninstallService),
                new ConsoleAction("Run", "Runs the BuildMaster agent service interactively", this.RunInteractively)
            };
        }

        /// <summary>
        /// The console actions declare their own arguments, so there are none at program level.
        /// </summary>
        protected override ConsoleArgument[] GetArguments()
        {
            return new ConsoleArgument[0];
        }

        /// <summary>
        /// Works in a fixed order: stop the service, make sure the old process is gone so its files
        /// are released, copy the new binaries over the old ones, then start the service again.
        /// Each step swallows its errors, so a failure to stop still lets the copy and restart go
        /// ahead.
        /// </summary>
        private static int UpdateService(string serviceName, int processId)
        {
            // Set when a file is still locked after its last attempt.
            bool copyFailed = false;
            using( var sc = new ServiceController(serviceName) )
            {
                // attempt to wait for process to stop
                Process process = null;

                try
                {
                    // GetProcessById throws when the process has already exited. The catch leaves
                    // process null, and the later wait and kill are skipped.
                    process = Process.GetProcessById(processId);
                }
                catch
                {
                }

                try
                {
                    if( sc.Status != ServiceControllerStatus.Stopped )
                    {
                        sc.Stop();
                    }
                }
                catch
                {
                }

                try
                {
                    // Waits at most 10 seconds. A timeout or error is ignored, and the process
                    // check below handles a service that has not stopped.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
                catch
                {
                }

                if( process != null )
                {
                    try
                    {
                        // After the service stop, the process gets another 5 seconds to exit on
                        // its own. After that it is killed so it no longer holds the files about
                        // to be overwritten.
                        if( !process.WaitForExit(5000) )
                        {
                            process.Kill();
                        }
                    }
                    catch
                    {
                    }
                }

                // attempt to copy files
                var files = new List<string>(Directory.GetFiles(Environment.CurrentDirectory, "*.dll"));
                files.AddRange(Directory.GetFiles(Environment.CurrentDirectory, "*.exe"));

                // When started by RunUpdateScript, the working directory is the _tmp folder under
                // the bin path. The parent directory is therefore the installed bin path that
                // receives the files.
                string destination = Path.Combine(Environment.CurrentDirectory, "..");

                foreach( var file in files )
                {
                    string name = Path.GetFileName(file);
                    var destinationFile = Path.Combine(destination, name);

                    bool fileLocked = false;
                    int attempts = 0;
                    // Each file is tried until a copy succeeds or 100 copies have failed, one
                    // second apart. A file that stays locked therefore holds up the update for
                    // about 100 seconds before the next file is tried.
                    do
                    {
                        try
                        {
                            File.Copy(file, destinationFile, true);
                            fileLocked = false;
                        }
                        catch
                        {
                            fileLocked = true;
                            attempts++;
                            Thread.Sleep(1000);
                        }
                    }
                    while( fileLocked && attempts < 100 );

                    // One file that stays locked after its last attempt is enough to make the
                    // method return -1, while the rest of the files are still copied.
                    copyFailed |= fileLocked;
                }

                // Short pause between the copy and the start attempts.
                Thread.Sleep(2000);

                bool retry = false;
                int tries = 0;
                // Each failure waits a second before the next try, for at most 30 failed tries.
                do
                {
                    try
                    {
                        // Start is called only from Stopped. A service already starting is just
                        // waited for, and a running one counts as success at once.
                        if( sc.Status != ServiceControllerStatus.Running )
                        {
                            if( sc.Status == ServiceControllerStatus.Stopped )
                            {
                                sc.Start();
                            }

                            // A service that does not reach Running within 30 seconds throws, and
                            // this counts as a failed try. The worst case is therefore about 30 ×
                            // (30 + 1) seconds.
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }

                        retry = false;
                    }
                    catch
                    {
                        retry = true;
                        tries++;
                        Thread.Sleep(1000);
                    }
                }
                while( retry && tries < 30 );
            }

            // Returns -1 when a file was left uncopied; a start that never succeeded still returns 0.
            return copyFailed ? -1 : 0;
        }

        /// <summary>
        /// Restarts the service with the same stop, wait or kill, and start steps as UpdateService,
        /// without copying files. Here a missing process, or an error while stopping, is not caught
        /// and propagates out of Main. WaitForStatus has no timeout, so it waits until the service
        /// reports Stopped.
        /// </summary>
        private static int RestartService(string serviceName, int processId)
        {
            using( var sc = new ServiceController(serviceName) )
            {
                using( var process = Process.GetProcessById(processId) )
                {
                    if( sc.Status != ServiceControllerStatus.Stopped )
                    {
                        sc.Stop();
                    }

                    sc.WaitForStatus(ServiceControllerStatus.Stopped);

                    try
                    {
                        if( !process.WaitForExit(5000) )
                        {
                            process.Kill();
                        }
                    }
                    catch
                    {
                    }
                }

                // The restart loop below works the same way as in UpdateService.
                Thread.Sleep(2000);

                bool retry = false;
                int tries = 0;
                do
                {
                    try
                    {
                        if( sc.Status != ServiceControllerStatus.Running )
                        {
                            if( sc.Status == ServiceControllerStatus.Stopped )
                            {
                                sc.Start();
                            }

                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }

                        retry = false;
                    }
                    catch
                    {
                        retry = true;
                        tries++;
                        Thread.Sleep(1000);
                    }
                }
                while( retry && tries < 30 );
            }

            // Returned whether or not the restart loop ever saw the service Running.
            return 0;
        }

        /// <summary>
        /// Registers a service named by TcpAgentConfig that runs this executable, with its path
        /// quoted, and the "/s" switch. It uses the given account, a delayed automatic start, and a
        /// failure action that restarts the service after 60 seconds. The failure count resets
        /// after 7 days, given in seconds (604800).
        /// </summary>
        private int InstallService()
        {
            string user = this.Args("User").Value;
            string pass = this.Args("Password").Value;

            using( var service = WindowsService.CreateService(
                TcpAgentConfig.ServiceName,
                "BuildMaster Agent Host Service (" + TcpAgentConfig.ServiceName + ")",
                string.Format(@"""{0}"" /s", Assembly.GetExecutingAssembly().Location),
                user,
                pass)
            )
            {
                service.Description = RemoteAgentService.ServiceDescription;
                service.DelayedStart = true;
                service.FailureActions = new ServiceFailureActions(
                    (int)TimeSpan.FromDays(7).TotalSeconds,
                    new ServiceControllerAction(ServiceControllerActionType.Restart, TimeSpan.FromSeconds(60))
                );
            }

            return 0;
        }
        /// <summary>
        /// Stops a running service and waits up to 30 seconds before deleting it. Errors while
        /// stopping, including a service that does not exist, are swallowed, so deletion is always
        /// attempted.
        /// </summary>
        private int UninstallService()
        {
            try
            {
                using( var controller = new ServiceController(TcpAgentConfig.ServiceName) )
                {
                    if( controller.Status == ServiceControllerStatus.Running )
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                    }
                }
            }
            catch
            {
            }

            using( var service = WindowsService.GetService(TcpAgentConfig.ServiceName) )
            {
                service.Delete();
            }

            return 0;
        }
        /// <summary>
        /// Runs the agent in the foreground with console logging. RemoteAgentService.Run(true)
        /// blocks in its keep-alive loop until the process ends.
        /// </summary>
        private int RunInteractively()
        {
            RemoteAgentService.Run(true);
            return 0;
        }
    }
}
