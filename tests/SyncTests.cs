using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Models;
using Xunit;
using ZalneTra;

// The plug-in reads its CSV from the process's working directory, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SyncTests : IDisposable
{
    private const string CsvPath = @"C:\lanvodex\game_playnite.csv";
    private const string Disabled = " (Игра отключена, для игры требуется свой Steam аккаунт, запуск из Playnite не возможен)";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("lanvodex").FullName;
    private readonly TextWriter consoleOut = Console.Out;
    private readonly LogWatch log = new LogWatch();
    private readonly PlayniteHost api = new PlayniteHost();

    /// <summary>
    /// From here on, the CSV, tool paths, prelaunch.log and library.json resolve inside dir, and
    /// every console write of the plug-in goes to log.
    /// </summary>
    public SyncTests()
    {
        Directory.SetCurrentDirectory(dir);
        Console.SetOut(log);
    }

    /// <summary>
    /// Leaves dir before deleting it with its contents, so the next test starts from a clean state.
    /// </summary>
    public void Dispose()
    {
        Console.SetOut(consoleOut);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ImportsFolderExeAndDisabledRows()
    {
        // Alpha's folder also holds a text file, which must not become the play action.
        string alpha = Folder("alpha", "alpha.exe", "readme.txt"), beta = Folder("beta", "beta.exe"), gamma = Folder("gamma", "gamma.exe");
        // Alpha is enabled by 1, Beta disabled by 0, and Gamma enabled by TRUE, with a path that
        // points at the exe itself rather than its folder.
        WriteCsv($"1;Alpha;{alpha};C:\\Steam\\userdata\\42\\saves;yes;1.2;1", $"2;Beta;{beta};;;;0", $"3;Gamma;{gamma}/gamma.exe;;;;TRUE");
        var plugin = Start();

        var first = Game("Alpha");
        Assert.Equal((plugin.Id, "1", true, alpha), (first.PluginId, first.GameId, first.IsInstalled, first.InstallDirectory));
        var action = Assert.Single(first.GameActions);
        Assert.Equal((alpha + "/alpha.exe", alpha, true), (action.Path, action.WorkingDir, action.IsPlayAction));
        Assert.Equal("LanvoDexId:1", api.Database.Tags.Get(Assert.Single(first.TagIds)).Name);
        // Only non-empty extra columns become links, in this order, and ENABLED keeps its raw
        // text.
        Assert.Equal(new[] { "Путь сохранений=C:\\Steam\\userdata\\42\\saves", "Версия=1.2", "Поддержка геймпада=yes", "Включена=1" }, first.Links.Select(l => l.Name + "=" + l.Url));
        Assert.Equal("Импортировано из CSV. ID: 1", first.Notes);

        var off = Game("Beta");
        // A disabled row is still imported, but left uninstalled with no folder and no play
        // action.
        Assert.False(off.IsInstalled);
        Assert.Null(off.InstallDirectory);
        Assert.Null(off.GameActions);
        Assert.Equal("Импортировано из CSV. ID: 2" + Disabled, off.Notes);

        var exe = Game("Gamma");
        Assert.Equal((true, gamma, gamma + "/gamma.exe"), (exe.IsInstalled, exe.InstallDirectory, Assert.Single(exe.GameActions).Path));
    }

    [Fact]
    public void NextStartUpdatesAndRemovesGames()
    {
        string alpha = Folder("alpha", "alpha.exe"), beta = Folder("beta", "beta.exe"), other = Folder("other", "other.exe"), gamma = Folder("gamma", "gamma.exe");
        // Owned by another plug-in and named like CSV row 9 below.
        var foreign = new Game("Other") { PluginId = Guid.NewGuid(), GameId = "x", IsInstalled = true, InstallDirectory = other, GameActions = new() { new GameAction { Path = other + "/other.exe", IsPlayAction = true } } };
        api.Database.Games.Add(foreign);
        WriteCsv($"1;Alpha;{alpha};;;;1", $"2;Beta;{beta};;;;1", $"3;Gamma;{gamma}/gamma.exe;;;;0");
        Start();

        // Alpha turns off, Beta is dropped, Gamma turns on, and row 9 names the foreign game.
        WriteCsv($"1;Alpha;{alpha};;;;0", $"9;Other;{other};;pad;;0", $"3;Gamma;{gamma}/gamma.exe;;;;1");
        Start();

        // Beta is removed and row 9 adds no second Other.
        Assert.Equal(new[] { "Alpha", "Gamma", "Other" }, api.Database.Games.Select(g => g.Name).OrderBy(n => n));
        // The stub saves only the form stored at Add or Update, so the reloaded Alpha proves the
        // plug-in passed its change to Update.
        api.Save();
        var saved = new PlayniteHost();
        saved.Load();
        var alphaGame = saved.Database.Games.Single(g => g.Name == "Alpha");
        Assert.Equal((false, null, null), (alphaGame.IsInstalled, alphaGame.InstallDirectory, alphaGame.GameActions));
        Assert.Equal("Импортировано из CSV. ID: 1" + Disabled, alphaGame.Notes);
        var enabled = Game("Gamma");
        Assert.Equal((true, gamma, gamma + "/gamma.exe"), (enabled.IsInstalled, enabled.InstallDirectory, Assert.Single(enabled.GameActions).Path));

        // The foreign game keeps its install state and folder but takes the row's notes, including
        // the disabled suffix.
        Assert.Equal((true, other, "Импортировано из CSV. ID: 9" + Disabled), (foreign.IsInstalled, foreign.InstallDirectory, foreign.Notes));
        Assert.Single(foreign.GameActions);
        Assert.Equal(new[] { "Поддержка геймпада", "Включена" }, foreign.Links.Select(l => l.Name));

        // A CSV without an ID column; a second sync must keep the same Game object rather than
        // replacing it.
        File.WriteAllLines(CsvPath, new[] { "NAME;PATH;ENABLED", $"Alpha;{alpha};1" });
        Start();
        var noId = Game("Alpha");
        Start();
        Assert.Same(noId, Game("Alpha"));
    }

    [Fact]
    public void MissingCsvAndBadRowsAreSkipped()
    {
        // Built only for its Id, so Kept looks like a game this plug-in imported.
        var plugin = new LanvoDexCsvLibraryPlugin(api);
        api.Database.Games.Add(new Game("Kept") { PluginId = plugin.Id, GameId = "99", IsInstalled = true });
        // A missing CSV removes none of the plug-in's games.
        Start();
        Assert.Contains("CSV не найден", log.Text);
        Assert.Equal("Kept", Assert.Single(api.Database.Games).Name);

        string shared = Folder("shared", "shared.exe");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
        // In turn: empty name, empty path, too few fields, a file that is not an exe, a missing
        // path, the good row, and an exe in the folder the good row already uses.
        WriteCsv($"1;;{shared};;;;1", "2;NoPath;;;;;1", "3;ShortRow", $"4;Text;{dir}/notes.txt;;;;1", $"5;Gone;{dir}/gone;;;;1",
            $"6;Good;{shared};;;;1", $"7;SameFolder;{shared}/shared.exe;;;;1");
        Start();
        // Kept goes too, because a CSV now exists and lacks its ID.
        Assert.Equal(new[] { "Good" }, api.Database.Games.Select(g => g.Name));
    }

    [Fact]
    public void DisabledGameShowsMessageAndRunsNoTools()
    {
        Tools();
        WriteCsv($"1;PRAGMATA;{Folder("pragmata", "pragmata.exe")};;;;0");
        var plugin = Start();
        var starting = new OnGameStartingEventArgs { Game = Game("PRAGMATA") };
        plugin.OnGameStarting(starting);
        // The message reaches the console through the stub's ShowMessage as [caption] text.
        Assert.True(starting.CancelStartup);
        Assert.Contains("[LanvoDex CSV Importer] Игра отключена, для игры требуется свой Steam аккаунт, запуск из Playnite не возможен.", log.Text);
        Assert.False(File.Exists("prelaunch.log"));
    }

    [Fact]
    public void SaveStepsRunBeforePragmataAndRequiem()
    {
        Tools();
        WriteCsv($"1;PRAGMATA;{Folder("pragmata", "pragmata.exe")};C:\\Program Files (x86)\\Steam\\userdata\\12345\\3357650\\remote\\;;;1",
            $"2;Resident Evil Requiem;{Folder("re9", "re9.exe")};C:\\Users\\me\\AppData\\Roaming\\GSE Saves\\3764200\\;;;1");
        var plugin = Start();
        plugin.OnGameStarting(new OnGameStartingEventArgs { Game = Game("PRAGMATA") });
        plugin.OnGameStarting(new OnGameStartingEventArgs { Game = Game("Resident Evil Requiem") });
        // For each game the restore runs before save-convert; for Requiem, ludusavi gets a
        // different name, and the GSE path gives 22202 where the Steam path gave 12345.
        Assert.Equal(new[]
        {
            "ludusavi [restore] [--name] [PRAGMATA]",
            "save-convert [-12345] [-C:\\Program Files (x86)\\Steam\\userdata\\12345\\3357650\\remote\\] [-pragmata] [-silent]",
            "ludusavi [restore] [--name] [Resident Evil 9 Requiem]",
            "save-convert [-22202] [-C:\\Users\\me\\AppData\\Roaming\\GSE Saves\\3764200\\] [-re9] [-silent]",
        }, File.ReadAllLines("prelaunch.log"));
    }

    [Fact]
    public void EmptySavePathGivesDefaultIdAndUnknownGameRunsNothing()
    {
        Tools();
        WriteCsv($"1;PRAGMATA;{Folder("pragmata", "pragmata.exe")};;;;1");
        var plugin = Start();
        // A game without a CSV row starts no tool.
        plugin.OnGameStarting(new OnGameStartingEventArgs { Game = new Game("Resident Evil Requiem") });
        Assert.False(File.Exists("prelaunch.log"));
        plugin.OnGameStarting(new OnGameStartingEventArgs { Game = Game("PRAGMATA") });
        // An empty save path gives this id and an empty path argument; the restore is the first
        // line.
        Assert.Equal("save-convert [-809943303] [-] [-pragmata] [-silent]", File.ReadAllLines("prelaunch.log")[1]);

        // A restore that writes more than a pipe holds must not hang the start.
        File.WriteAllText(@"C:\lanvodex\ludusavi\ludusavi.exe", "#!/bin/sh\nhead -c 1000000 /dev/zero\nhead -c 1000000 /dev/zero >&2\n");
        // Overwriting the copied file keeps its execute bit. The script fills both stdout and
        // stderr, and the task lets a hang fail the assertion instead of blocking the run.
        var start = Task.Run(() => plugin.OnGameStarting(new OnGameStartingEventArgs { Game = Game("PRAGMATA") }));
        Assert.True(SpinWait.SpinUntil(() => start.IsCompleted, 30000), "restore output blocked the start");
    }

    /// <summary>
    /// Returns once one more sync end marker has been logged, failing after 30 seconds.
    /// </summary>
    private LanvoDexCsvLibraryPlugin Start()
    {
        int ends = SyncEnds();
        var plugin = new LanvoDexCsvLibraryPlugin(api);
        plugin.OnApplicationStarted(new OnApplicationStartedEventArgs());
        Assert.True(SpinWait.SpinUntil(() => SyncEnds() > ends, 30000), "sync did not end");
        return plugin;
    }

    /// <summary>
    /// Split yields one more piece than there are matches, so one finished sync gives 2 + 1 = 3;
    /// only growth matters, and a missing CSV ends a sync with its own message.
    /// </summary>
    private int SyncEnds()
    {
        string text = log.Text;
        return text.Split("Синхронизация завершена").Length + text.Split("CSV не найден").Length;
    }

    // Puts the ludusavi and save-convert stand-ins, run bit kept, under the plug-in's literal paths in the working directory.
    private void Tools()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ludusavi"), @"C:\lanvodex\ludusavi\ludusavi.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "save-convert"), @"C:\lanvodex\save-convert\save-convert.exe");
    }

    /// <summary>
    /// Single also fails the test if the name is absent or duplicated.
    /// </summary>
    private Game Game(string name) => api.Database.Games.Single(g => g.Name == name);

    private void WriteCsv(params string[] rows) =>
        File.WriteAllLines(CsvPath, rows.Prepend("ID;NAME;PATH;SAVES_PATH;GAMEPAD_SUPPORT;VERSION;ENABLED"));

    private string Folder(string name, params string[] files)
    {
        string path = Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
        foreach (var file in files) File.WriteAllText(Path.Combine(path, file), "");
        return path;
    }

    // Console output of the stand-in logger and dialogs, read while the sync thread writes.
    private class LogWatch : TextWriter
    {
        private readonly StringBuilder text = new StringBuilder();
        public override Encoding Encoding => Encoding.UTF8;
        public string Text { get { lock (text) return text.ToString(); } }
        /// <summary>
        /// The base TextWriter sends WriteLine and the other overloads through these two methods,
        /// so the lock covers them, as it does reads of Text.
        /// </summary>
        public override void Write(char value) { lock (text) text.Append(value); }
        public override void Write(string value) { lock (text) text.Append(value); }
    }
}
