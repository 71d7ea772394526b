// Stand-in for the Playnite SDK (namespace Playnite.SDK): only the types and members that the
// LanvoDex plug-in calls. The logger writes the level, the message and any exception to the console.
using System;
using System.Collections.Generic;
using Playnite.SDK.Models;

namespace Playnite.SDK
{
    public interface ILogger
    {
        void Info(string message);
        void Warn(string message);
        void Debug(string message);
        void Error(string message);
        void Error(Exception exception, string message);
    }

    public static class LogManager
    {
        /// <summary>
        /// Creates a new console logger on each call, so output goes to standard output, unlike
        /// Playnite, whose logger writes to its log file.
        /// </summary>
        public static ILogger GetLogger() => new ConsoleLogger();

        private class ConsoleLogger : ILogger
        {
            public void Info(string message) => Write("INFO", message, null);
            public void Warn(string message) => Write("WARN", message, null);
            public void Debug(string message) => Write("DEBUG", message, null);
            public void Error(string message) => Write("ERROR", message, null);
            public void Error(Exception exception, string message) => Write("ERROR", message, exception);

            private static void Write(string level, string message, Exception exception)
            {
                Console.WriteLine(exception == null ? $"[{level}] {message}" : $"[{level}] {message}: {exception}");
            }
        }
    }

    public interface IPlayniteAPI
    {
        IGameDatabase Database { get; }
        IDialogsFactory Dialogs { get; }
    }

    public interface IGameDatabase
    {
        IItemCollection<Game> Games { get; }
        ITagCollection Tags { get; }
        IDisposable BufferedUpdate();
    }

    public interface IItemCollection<TItem> : ICollection<TItem>
    {
        void Update(TItem item);
    }

    public interface ITagCollection : ICollection<Tag>
    {
        Tag Get(Guid id);
    }

    public interface IDialogsFactory
    {
        void ShowMessage(string messageBoxText, string caption);
    }
}
