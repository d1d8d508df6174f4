// Stand-in for the maker's Privobex.WindowsServices library, its wrapper over the Windows service
// manager, which neither it nor this platform has. It keeps each created service as a text record
// <name>.service in a "services" folder under the system temp folder.
using System;
using System.IO;
using System.Linq;

namespace Privobex.WindowsServices
{
    public sealed class WindowsService : IDisposable
    {
        private readonly string name;
        private readonly string[] created;

        private WindowsService(string name, params string[] created)
        {
            this.name = name;
            this.created = created;
        }

        public string Description { get; set; }
        public bool DelayedStart { get; set; }
        public ServiceFailureActions FailureActions { get; set; }

        private static string RecordPath(string name) => Path.Combine(Path.GetTempPath(), "services", name + ".service");

        /// <summary>
        /// Records a new service; the password is not kept.
        /// </summary>
        public static WindowsService CreateService(string name, string displayName, string commandLine, string user, string password)
        {
            if( File.Exists(RecordPath(name)) )
                throw new InvalidOperationException("The service " + name + " already exists.");

            Directory.CreateDirectory(Path.GetDirectoryName(RecordPath(name)));
            var service = new WindowsService(name, "Name=" + name, "DisplayName=" + displayName, "CommandLine=" + commandLine, "User=" + user);
            service.Save();
            return service;
        }

        public static WindowsService GetService(string name)
        {
            if( !File.Exists(RecordPath(name)) )
                throw new InvalidOperationException("The service " + name + " does not exist.");

            return new WindowsService(name);
        }

        public void Delete()
        {
            File.Delete(RecordPath(this.name));
        }

        /// <summary>
        /// A service from CreateService writes its settings into its record.
        /// </summary>
        public void Dispose()
        {
            if( this.created.Length > 0 && File.Exists(RecordPath(this.name)) )
                this.Save();
        }

        private void Save()
        {
            var actions = this.FailureActions == null ? new ServiceControllerAction[0] : this.FailureActions.Actions;
            File.WriteAllLines(RecordPath(this.name), this.created.Concat(new[]
            {
                "Description=" + this.Description,
                "DelayedStart=" + this.DelayedStart,
                "FailureResetPeriod=" + (this.FailureActions == null ? 0 : this.FailureActions.ResetPeriod),
                "FailureActions=" + string.Join(",", actions.Select(a => a.Type + " " + a.Delay.TotalSeconds))
            }));
        }
    }

    public sealed class ServiceFailureActions
    {
        public ServiceFailureActions(int resetPeriod, params ServiceControllerAction[] actions)
        {
            this.ResetPeriod = resetPeriod;
            this.Actions = actions;
        }

        internal int ResetPeriod { get; private set; }
        internal ServiceControllerAction[] Actions { get; private set; }
    }

    public sealed class ServiceControllerAction
    {
        public ServiceControllerAction(ServiceControllerActionType type, TimeSpan delay)
        {
            this.Type = type;
            this.Delay = delay;
        }

        internal ServiceControllerActionType Type { get; private set; }
        internal TimeSpan Delay { get; private set; }
    }

    public enum ServiceControllerActionType
    {
        Restart
    }
}
