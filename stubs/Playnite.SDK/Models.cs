// Stand-in for the Playnite SDK's models (namespace Playnite.SDK.Models): only the members that
// the LanvoDex plug-in and the example host use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Playnite.SDK.Models
{
    /// <summary>
    /// Properties here are plain auto-properties that raise no change notification, unlike
    /// Playnite's Game, whose setters notify observers.
    /// </summary>
    public class Game
    {
        public Game(string name) { Name = name; }

        public string Name { get; set; }
        public Guid PluginId { get; set; }
        public string GameId { get; set; }
        public bool IsInstalled { get; set; }
        public string InstallDirectory { get; set; }
        public string Notes { get; set; }
        public ObservableCollection<GameAction> GameActions { get; set; }
        public ObservableCollection<Link> Links { get; set; }
        public List<Guid> TagIds { get; set; }
    }

    public enum GameActionType { File }

    public class GameAction
    {
        public string Name { get; set; }
        public GameActionType Type { get; set; }
        public string Path { get; set; }
        public string WorkingDir { get; set; }
        public bool IsPlayAction { get; set; }
    }

    public class Link
    {
        public Link(string name, string url) { Name = name; Url = url; }

        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class Tag
    {
        public Tag(string name) { Name = name; }

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}
