// Stand-in for the Playnite SDK's plug-in and event types (namespaces Playnite.SDK.Plugins and
// Playnite.SDK.Events): only the members that the LanvoDex plug-in overrides or calls.
using System;
using Playnite.SDK.Events;
using Playnite.SDK.Models;

namespace Playnite.SDK.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class LoadPluginAttribute : Attribute { }

    public class LibraryPluginProperties
    {
        public bool HasSettings { get; set; }
    }

    public abstract class LibraryPlugin
    {
        protected LibraryPlugin(IPlayniteAPI playniteApi) { PlayniteApi = playniteApi; }

        public IPlayniteAPI PlayniteApi { get; }
        public LibraryPluginProperties Properties { get; protected set; }
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual void OnApplicationStarted(OnApplicationStartedEventArgs args) { }
        public virtual void OnGameStarting(OnGameStartingEventArgs args) { }
    }
}

namespace Playnite.SDK.Events
{
    public class OnApplicationStartedEventArgs { }

    public class OnGameStartingEventArgs
    {
        public Game Game { get; set; }
        public bool CancelStartup { get; set; }
    }
}
