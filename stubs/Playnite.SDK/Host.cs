// Stand-in for the Playnite host's side, not the real program: an in-memory library of games and
// tags that is loaded from and saved to a JSON file, and dialogs that write to the console. As in
// a database, a game is stored as it was when it was added or last passed to Update, and that
// stored form is what Save writes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Playnite.SDK.Models;

namespace Playnite.SDK
{
    public class PlayniteHost : IPlayniteAPI, IGameDatabase, IDialogsFactory
    {
        private readonly GameList games = new GameList();
        private readonly TagList tags = new TagList();

        public IGameDatabase Database => this;
        public IDialogsFactory Dialogs => this;
        public IItemCollection<Game> Games => games;
        public ITagCollection Tags => tags;

        public IDisposable BufferedUpdate() => new NoUpdate();

        public void ShowMessage(string messageBoxText, string caption) => Console.WriteLine($"[{caption}] {messageBoxText}");

        public void Load(string path = "library.json")
        {
            if (!File.Exists(path)) return;
            var library = JsonSerializer.Deserialize<Library>(File.ReadAllText(path));
            foreach (var game in library.Games) games.Add(game);
            tags.AddRange(library.Tags);
        }

        public void Save(string path = "library.json")
        {
            File.WriteAllText(path, JsonSerializer.Serialize(new Library { Games = games.Stored.Values.Select(json => JsonSerializer.Deserialize<Game>(json)).ToList(), Tags = tags }));
        }

        private class Library
        {
            public List<Game> Games { get; set; }
            public List<Tag> Tags { get; set; }
        }

        private class GameList : Collection<Game>, IItemCollection<Game>
        {
            public readonly Dictionary<Game, string> Stored = new Dictionary<Game, string>();
            public void Update(Game item) => Stored[item] = JsonSerializer.Serialize(item);
            protected override void InsertItem(int index, Game item) { base.InsertItem(index, item); Update(item); }
            protected override void RemoveItem(int index) { Stored.Remove(this[index]); base.RemoveItem(index); }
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
