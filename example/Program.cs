// Does the host's part: loads the plug-in marked [LoadPlugin] with the stand-in Playnite API,
// starts it, prints the library after its sync and starts the games named on the command line,
// unless the plug-in cancels their startup.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Plugins;

var api = new PlayniteHost();
api.Load();
var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LanvoDexCsvLibrary.dll"));
var pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<LoadPluginAttribute>() != null);
var plugin = (LibraryPlugin)Activator.CreateInstance(pluginType, api);
plugin.OnApplicationStarted(new OnApplicationStartedEventArgs());
Thread.Sleep(5000);

foreach (var game in api.Database.Games)
{
    Console.WriteLine($"{game.Name}: {(game.IsInstalled ? "installed" : "not installed")}, folder: {game.InstallDirectory}");
    var play = game.GameActions?.FirstOrDefault(a => a.IsPlayAction);
    Console.WriteLine($"  play action: {play?.Path}");
    Console.WriteLine($"  notes: {game.Notes}");
    foreach (var link in game.Links ?? new()) Console.WriteLine($"  link {link.Name}: {link.Url}");
    foreach (var tagId in game.TagIds ?? new()) Console.WriteLine($"  tag: {api.Database.Tags.Get(tagId)?.Name}");
}

foreach (var name in args)
{
    var game = api.Database.Games.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
    if (game == null) { Console.WriteLine($"No game named {name} in the library."); continue; }
    Console.WriteLine($"Starting {game.Name}");
    var starting = new OnGameStartingEventArgs { Game = game };
    plugin.OnGameStarting(starting);
    Console.WriteLine(starting.CancelStartup ? $"{game.Name}: startup cancelled" : $"{game.Name}: started");
}
api.Save();
