/*
 * Drives bmtcpagent in two ways. Program.Main runs in this process for the usage text,
 * missing-argument errors, and Install and Uninstall, which are checked through the service record
 * under the temp folder. A copied agent started with mono or mono-service covers Run, service mode
 * and CommitCoreUpdate, reached over TCP. Tests that swap Console.Out or Console.Error restore
 * them in finally, since the console is shared by the whole process and test parallelization is
 * off.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Privobex.BuildMaster.Windows.TcpAgentService;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    public sealed class ProgramTests
    {
        [Fact]
        public void RunListensAndDeletesTheLockFile()
        {
            int port = Agent.FreePort();
            string dir = Agent.CopyOutput(port);
            string lockFile = Path.Combine(dir, "locked");
            // Run is expected to remove this leftover lock file, which the wait below checks.
            File.WriteAllText(lockFile, "Locked for update");
            using( var agent = Agent.Start("mono", Path.Combine(dir, "bmtcpagent.exe") + " Run") )
            {
                try
                {
                    using( var client = Agent.Connect(port) )
                    {
                        Assert.True(Agent.WaitFor(() => !File.Exists(lockFile), 10));

                        // Restart stops the listener, which leaves the agent running; the /rs
                        // process it starts needs the Windows service manager and fails here.
                        Agent.Send(client.GetStream(), "Restart");
                    }

                    Assert.False(agent.WaitForExit(1000));
                }
                finally
                {
                    // The agent does not exit on its own here, so it is always killed.
                    agent.Kill();
                }
            }
        }

        [Theory]
        [InlineData()]
        [InlineData("Unknown")]
        public void UsageListsTheActions(params string[] args)
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                // With no action or an unknown one, the usage is printed and a nonzero code
                // returned; each action's line starts with its name and a colon.
                Assert.NotEqual(0, Program.Main(args));
            }
            finally
            {
                Console.SetOut(original);
            }

            foreach( var action in new[] { "Install:", "Uninstall:", "Run:" } )
            {
                Assert.Contains(action, output.ToString());
            }
        }

        [Theory]
        [InlineData("/u")]
        [InlineData("/rs")]
        public void UpdateAndRestartNeedAProcessId(string option)
        {
            var error = new StringWriter();
            var original = Console.Error;
            Console.SetError(error);
            try
            {
                Assert.Equal(-1, Program.Main(new[] { option, "BMAGTTEST" }));
            }
            finally
            {
                Console.SetError(original);
            }

            Assert.Contains("Missing argument: /p [processId]", error.ToString());
        }

        [Fact]
        public void InstallRecordsTheServiceAndUninstallRemovesIt()
        {
            string record = Path.Combine(Path.GetTempPath(), "services", TcpAgentConfig.ServiceName + ".service");
            // A record left by an earlier failed run would make Install fail, so it is removed
            // first.
            File.Delete(record);

            Assert.Equal(0, Program.Main(new[] { "Install", "/User=name", "/Password=secret" }));
            var lines = File.ReadAllLines(record);
            // The service command line is the quoted agent path followed by /s, the service-mode
            // switch used in ServiceModeListensUntilStopped.
            Assert.Contains("CommandLine=\"" + typeof(Program).Assembly.Location + "\" /s", lines);
            Assert.Contains("User=name", lines);
            Assert.Contains("Description=" + RemoteAgentService.ServiceDescription, lines);
            Assert.Contains("DelayedStart=True", lines);
            // 604800 seconds is seven days (7 × 24 × 3600); the single failure action restarts the
            // service after 60 seconds.
            Assert.Contains("FailureResetPeriod=604800", lines);
            Assert.Contains("FailureActions=Restart 60", lines);
            // The password is passed in but must not reach the record.
            Assert.DoesNotContain(lines, line => line.Contains("secret"));

            // A second Install fails while the record still exists.
            Assert.NotEqual(0, Program.Main(new[] { "Install" }));
            Assert.Equal(0, Program.Main(new[] { "Uninstall" }));
            Assert.False(File.Exists(record));

            Assert.Equal(0, Program.Main(new[] { "Install" }));
            // Without /User, the service runs as LocalSystem.
            Assert.Contains("User=LocalSystem", File.ReadAllLines(record));
            Assert.Equal(0, Program.Main(new[] { "Uninstall" }));
        }

        [Fact]
        public void ServiceModeListensUntilStopped()
        {
            int port = Agent.FreePort();
            string dir = Agent.CopyOutput(port);
            string lockFile = Path.Combine(dir, "mono-service.lock");
            // The lock file receives the process id of the service, which is read below to signal
            // it. The launcher returns while the service keeps listening, as the connect shows.
            Agent.Start("mono-service", string.Format("-d:{0} -l:{1} bmtcpagent.exe /s", dir, lockFile)).WaitForExit();
            using( var client = Agent.Connect(port) )
            {
                Assert.Equal(string.Empty, Agent.Send(client.GetStream(), "GetPlatform"));
            }

            // SIGTERM makes mono-service call OnStop, which stops the listener.
            Agent.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            // Success is a refused connection, meaning nothing listens on the port any more.
            Assert.True(Agent.WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return false;
                }
                catch( SocketException )
                {
                    return true;
                }
            }, 10));
        }

        [Fact]
        public void CommitCoreUpdateCopiesTheStagedFilesIntoTheAgentFolder()
        {
            int port = Agent.FreePort();
            string dir = Agent.CopyOutput(port);
            string staged = Path.Combine(dir, "_tmp");
            Directory.CreateDirectory(staged);
            using( var agent = Agent.Start("mono", Path.Combine(dir, "bmtcpagent.exe") + " Run") )
            {
                try
                {
                    // The agent deletes a leftover _tmp as it starts; the update is staged after that.
                    Assert.True(Agent.WaitFor(() => !Directory.Exists(staged), 20));
                    Directory.CreateDirectory(staged);
                    // The staged update is a full copy of the agent plus marker.dll, whose
                    // appearance in the agent folder shows that the staged files were copied in.
                    foreach( var file in Directory.GetFiles(dir) )
                    {
                        File.Copy(file, Path.Combine(staged, Path.GetFileName(file)));
                    }

                    File.WriteAllText(Path.Combine(staged, "marker.dll"), "marker");
                    // Under Mono the updater can't wait for a process that isn't its child, so it
                    // may kill the agent before the answer.
                    using( var client = Agent.Connect(port) )
                    {
                        // The command is sent without reading a reply, since Send would block on
                        // an answer that may never come.
                        new BinaryWriter(client.GetStream()).Write("CommitCoreUpdate");
                        Assert.True(agent.WaitForExit(60000));
                    }

                    Assert.True(Agent.WaitFor(() => File.Exists(Path.Combine(dir, "marker.dll")), 60));
                }
                finally
                {
                    // Kill would throw on a process that has already exited, as the agent does
                    // once the update runs.
                    if( !agent.HasExited )
                        agent.Kill();
                }
            }
        }
    }
}
