// Stand-in for the maker's Privobex.Diagnostics library, which can't be had: only the members
// that bmtcpagent calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Privobex.Diagnostics
{
    public enum MessageLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }

    public interface IMessenger
    {
        void Message(MessageLevel level, string message);
    }

    /// <summary>
    /// Sends each message, with its level, to every messenger added.
    /// </summary>
    public static class Logger
    {
        private static readonly List<IMessenger> messengers = new List<IMessenger>();

        public static void AddMessenger(IMessenger messenger)
        {
            lock( messengers )
            {
                messengers.Add(messenger);
            }
        }

        public static void Debug(string message) => Log(MessageLevel.Debug, message);
        public static void Information(string message) => Log(MessageLevel.Information, message);
        public static void Warning(string message) => Log(MessageLevel.Warning, message);
        public static void Error(string message) => Log(MessageLevel.Error, message);

        private static void Log(MessageLevel level, string message)
        {
            lock( messengers )
            {
                foreach( var messenger in messengers )
                {
                    messenger.Message(level, message);
                }
            }
        }
    }

    public sealed class ConsoleMessenger : IMessenger
    {
        public void Message(MessageLevel level, string message)
        {
            Console.WriteLine("{0}: {1}", level, message);
        }
    }
}
