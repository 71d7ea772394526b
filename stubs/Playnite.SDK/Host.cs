// Stand-in for the Playnite host's side, not the real program: an in-memory library of games and
// tags that is loaded from and saved to a JSON file, and dialogs that write to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Playnite.SDK.Models;

namespace Playnite.SDK
{
    public class PlayniteHost : IPlayniteAPI, IGameDatabase, IDialogsFactory
    {
        private readonly List<Game> games = new List<Game>();
        private readonly TagList tags = new TagList();

        public IGameDatabase Database => this;
        public IDialogsFactory Dialogs => this;
        public ICollection<Game> Games => games;
        public ITagCollection Tags => tags;

        public IDisposable BufferedUpdate() => new NoUpdate();

        public void ShowMessage(string messageBoxText, string caption) => Console.WriteLine($"[{caption}] {messageBoxText}");

        public void Load(string path = "library.json")
        {
            if (!File.Exists(path)) return;
            var library = JsonSerializer.Deserialize<Library>(File.ReadAllText(path));
            games.AddRange(library.Games);
            tags.AddRange(library.Tags);
        }

        public void Save(string path = "library.json")
        {
            File.WriteAllText(path, JsonSerializer.Serialize(new Library { Games = games, Tags = tags }));
        }

        private class Library
        {
            public List<Game> Games { get; set; }
            public List<Tag> Tags { get; set; }
        }

        private class TagList : List<Tag>, ITagCollection
        {
            public Tag Get(Guid id) => this.FirstOrDefault(t => t.Id == id);
        }

        private class NoUpdate : IDisposable
        {
            public void Dispose() { }
        }
    }
}
