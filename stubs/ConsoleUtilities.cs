// Stand-in for the maker's Privobex.ConsoleUtilities library, which can't be had: only the members
// that bmtcpagent calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ConsoleUtilities
{
    public abstract class ConsoleApplicationBase
    {
        private ConsoleArgument[] arguments = new ConsoleArgument[0];

        /// <summary>
        /// The first argument names the action (case-insensitive); the others are /Name=value.
        /// Prints the usage and returns 1 when the action is missing or unknown, or a required
        /// argument is not given; an action that throws has its message printed and returns -1.
        /// </summary>
        public static int RunConsoleApplication<T>(string[] args) where T : ConsoleApplicationBase, new()
        {
            var app = new T();
            var actions = app.GetActions();
            var action = args.Length > 0 ? actions.FirstOrDefault(a => string.Equals(a.Name, args[0], StringComparison.OrdinalIgnoreCase)) : null;
            if( action != null )
            {
                var given = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach( var arg in args.Skip(1).Where(a => a.StartsWith("/")) )
                {
                    int equals = arg.IndexOf('=');
                    given[equals < 0 ? arg.Substring(1) : arg.Substring(1, equals - 1)] = equals < 0 ? string.Empty : arg.Substring(equals + 1);
                }

                app.arguments = action.Arguments.Concat(app.GetArguments()).ToArray();
                foreach( var argument in app.arguments )
                {
                    string value;
                    argument.Value = given.TryGetValue(argument.Name, out value) ? value : argument.DefaultValue;
                }

                if( app.arguments.All(a => !a.Required || given.ContainsKey(a.Name)) )
                {
                    try
                    {
                        return action.Action();
                    }
                    catch( Exception ex )
                    {
                        Console.Error.WriteLine(ex.Message);
                        return -1;
                    }
                }
            }

            Console.WriteLine("Usage: " + AppDomain.CurrentDomain.FriendlyName + " <action> [/Name=value ...]");
            foreach( var item in actions )
            {
                Console.WriteLine("  {0}: {1}", item.Name, item.Description);
                foreach( var argument in item.Arguments )
                {
                    Console.WriteLine("    /{0}: {1}{2}", argument.Name, argument.Description, argument.Required ? " (required)" : string.Empty);
                }
            }

            return 1;
        }

        protected abstract ConsoleAction[] GetActions();
        protected abstract ConsoleArgument[] GetArguments();

        protected ConsoleArgument Args(string name)
        {
            return this.arguments.First(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class ConsoleAction
    {
        public ConsoleAction(string name, string description, Func<int> action, params ConsoleArgument[] arguments)
        {
            this.Name = name;
            this.Description = description;
            this.Action = action;
            this.Arguments = arguments;
        }

        internal string Name { get; private set; }
        internal string Description { get; private set; }
        internal Func<int> Action { get; private set; }
        internal ConsoleArgument[] Arguments { get; private set; }
    }

    public sealed class ConsoleArgument
    {
        public ConsoleArgument(string name, string description, bool required)
            : this(name, description, null, required)
        {
        }

        public ConsoleArgument(string name, string description, string defaultValue, bool required)
        {
            this.Name = name;
            this.Description = description;
            this.DefaultValue = defaultValue;
            this.Required = required;
        }

        public string Value { get; internal set; }
        internal string Name { get; private set; }
        internal string Description { get; private set; }
        internal string DefaultValue { get; private set; }
        internal bool Required { get; private set; }
    }
}
