/*
 * Keeps the Playnite library in step with a semicolon-separated CSV file, and runs external save
 * tools before two particular games start. On application start a background task waits three
 * seconds, parses the CSV and indexes its rows by ID and by name. Then, inside one buffered
 * database update, it removes this plugin's games whose ID is gone, refreshes matched games and
 * imports rows not yet present. The name index built by the sync is kept in a field and read later
 * by the game-start handler. That handler blocks launch of disabled rows and, for two titles, runs
 * a restore tool and then a converter, waiting on each in turn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Playnite.SDK;
using Playnite.SDK.Events;
using Playnite.SDK.Models;
using Playnite.SDK.Plugins;

namespace ZalneTra
{
    /// <summary>
    /// A library plugin whose imported games carry PluginGuid as PluginId. That field is how
    /// FullSync and the install-state branch of UpdateAllGames tell this plugin's games from those
    /// of other libraries.
    /// </summary>
    [LoadPlugin]
    public class LanvoDexCsvLibraryPlugin : LibraryPlugin
    {
        private static readonly ILogger Logger = LogManager.GetLogger();
        /// <summary>
        /// Fixed id returned by Id. Games already imported keep this value as PluginId, so a
        /// different value would leave them outside the PluginId filters in FullSync and
        /// UpdateAllGames.
        /// </summary>
        private static readonly Guid PluginGuid = Guid.Parse("D625A3B7-1AA4-41CB-9CD7-74448D28E99B");
        /// <summary>
        /// Fixed location of the CSV. FullSync checks that it exists before each parse, and if it
        /// is absent it logs an error and stops.
        /// </summary>
        private readonly string csvPath = @"C:\lanvodex\game_playnite.csv";
        /// <summary>
        /// Name-to-row index shared between the sync task and OnGameStarting. FullSync fills a new
        /// dictionary and only then swaps the whole reference in, so a reader sees either the
        /// previous index or the complete new one. Keys compare ignoring case, so 'Doom' and 'DOOM'
        /// are one entry.
        /// </summary>
        private Dictionary<string, CsvGameEntry> _csvByName = new Dictionary<string, CsvGameEntry>(StringComparer.OrdinalIgnoreCase);
        public override Guid Id => PluginGuid;
        public override string Name => "LanvoDex CSV Importer";

        /// <summary>
        /// Turns off the settings view; the library itself is only filled later by the delayed
        /// sync.
        /// </summary>
        public LanvoDexCsvLibraryPlugin(IPlayniteAPI api) : base(api)
        {
            Properties = new LibraryPluginProperties { HasSettings = false };
        }

        public override void OnApplicationStarted(OnApplicationStartedEventArgs args)
        {
            // Sync runs on a background thread after a fixed 3 second delay. Until it finishes,
            // _csvByName is empty and OnGameStarting does nothing.
            Task.Run(async () =>
            {
                await Task.Delay(3000);
                FullSync();
            });
        }

        /// <summary>
        /// Runs the whole sync once. Rows are indexed by trimmed ID and by trimmed name, and for a
        /// repeated key the later row overwrites the earlier one: with two rows named 'X', the
        /// index holds the second. Any exception, including one from reading the file, is logged
        /// here and ends the sync, leaving the database as far as it got.
        /// </summary>
        private void FullSync()
        {
            try
            {
                Logger.Info("Полная синхронизация запущена.");
                if (!File.Exists(csvPath)) { Logger.Error("CSV не найден: " + csvPath); return; }
                var csvGames = ParseCsv(csvPath);
                if (csvGames == null) { Logger.Error("Не удалось распарсить CSV"); return; }
                var csvById = new Dictionary<string, CsvGameEntry>(StringComparer.OrdinalIgnoreCase);
                var csvByName = new Dictionary<string, CsvGameEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in csvGames)
                {
                    // Rows with an empty or missing ID are left out of csvById, so they are
                    // matched only by name and never drive removal.
                    string idKey = entry.ID?.Trim();
                    if (!string.IsNullOrEmpty(idKey)) csvById[idKey] = entry;
                    string nameKey = entry.NAME?.Trim();
                    if (!string.IsNullOrEmpty(nameKey)) csvByName[nameKey] = entry;
                }
                // Published before the database work, so OnGameStarting can use the new rows even
                // if a later step throws.
                _csvByName = csvByName;
                Logger.Info($"В CSV найдено {csvById.Count} уникальных ID и {_csvByName.Count} по имени.");
                // Removal is limited to games with this plugin's id. The list is taken before any
                // change, so games imported in this same run are never candidates.
                var ourGames = PlayniteApi.Database.Games.Where(g => g.PluginId == Id).ToList();

                // Batches the removals, updates and additions into one buffered update. Order
                // matters: removal runs first so deleted games are not refreshed, and import runs
                // last so the name and folder checks in ImportNewGames see every game already
                // kept.
                using (PlayniteApi.Database.BufferedUpdate())
                {
                    int removed = RemoveMissingGames(ourGames, csvById);
                    Logger.Info($"Удалено {removed} игр.");
                    int updated = UpdateAllGames(csvById);
                    Logger.Info($"Обновлено {updated} игр.");
                    int added = ImportNewGames(csvGames, csvById);
                    Logger.Info($"Добавлено {added} игр.");
                    Logger.Info($"Синхронизация завершена. Добавлено: {added}, Удалено: {removed}, Обновлено: {updated}");
                }
            }
            catch (Exception ex) { Logger.Error(ex, "Ошибка при синхронизации"); }
        }

        /// <summary>
        /// Games with no GameId and no LanvoDexId tag are kept, because without an ID they cannot
        /// be matched against the CSV.
        /// </summary>
        private int RemoveMissingGames(List<Game> pluginGames, Dictionary<string, CsvGameEntry> csvById)
        {
            int removed = 0;
            foreach (var game in pluginGames)
            {
                string extId = GetExternalId(game);
                if (string.IsNullOrEmpty(extId)) { Logger.Warn($"Игра '{game.Name}' не имеет внешнего ID, пропускаем."); continue; }
                // A game is removed when its ID has no row in csvById. For example, a game with
                // GameId '42' goes when no row has ID '42' after trimming, even if a row with the
                // same name exists.
                if (!csvById.ContainsKey(extId)) { PlayniteApi.Database.Games.Remove(game); removed++; Logger.Info($"Удалена игра: {game.Name} (ID: {extId})"); }
            }
            return removed;
        }

        /// <summary>
        /// Refreshes every game in the database, not only this plugin's. Notes and links are
        /// rewritten for any match, while install state, folder and play action are only managed
        /// for games with this plugin's id. Returns how many games had notes or install fields
        /// changed; every matched game is written with Update even when nothing changed.
        /// </summary>
        private int UpdateAllGames(Dictionary<string, CsvGameEntry> csvById)
        {
            int updated = 0;
            foreach (var game in PlayniteApi.Database.Games.ToList())
            {
                string extId = GetExternalId(game);
                CsvGameEntry row = null;
                // Name lookup is the fallback when the game has no ID or its ID is not in the CSV.
                // A game of another library called 'X' thus picks up the row named 'X'.
                if (string.IsNullOrEmpty(extId) || !csvById.TryGetValue(extId, out row)) _csvByName.TryGetValue(game.Name, out row);
                if (row == null) continue;

                // Only '1' or 'true' in any letter case, after trimming, counts as enabled. '0',
                // 'yes', an empty value or a missing column all mean disabled.
                bool shouldBeInstalled = (row.ENABLED?.Trim() == "1" || string.Equals(row.ENABLED?.Trim(), "true", StringComparison.OrdinalIgnoreCase));
                bool changed = false;

                // Notes are rebuilt from the row on each sync and compared with the stored text,
                // so a note edited by hand is overwritten and counted as a change.
                string expectedNotes = $"Импортировано из CSV. ID: {row.ID}";
                if (!shouldBeInstalled) expectedNotes += " (Игра отключена, для игры требуется свой Steam аккаунт, запуск из Playnite не возможен)";
                if (game.Notes != expectedNotes) { game.Notes = expectedNotes; changed = true; Logger.Debug($"Обновлены заметки для {game.Name} (ID: {row.ID})"); }

                if (game.PluginId == Id)
                {
                    if (shouldBeInstalled)
                    {
                        if (!game.IsInstalled) { game.IsInstalled = true; changed = true; }
                        string newInstallDir = row.PATH?.Trim().Trim('"', ' ');
                        // PATH may be an .exe file, as on import: its folder is the install folder.
                        string rowExe = File.Exists(newInstallDir) && Path.GetExtension(newInstallDir).Equals(".exe", StringComparison.OrdinalIgnoreCase) ? newInstallDir : null;
                        if (rowExe != null) newInstallDir = Path.GetDirectoryName(rowExe);
                        // The folder is only replaced when the new one exists on disk; if PATH
                        // points to a missing folder, the old InstallDirectory is kept. With PATH
                        // 'D:\Games\X\x.exe', rowExe is that file and the folder becomes
                        // 'D:\Games\X'.
                        if (!string.IsNullOrEmpty(newInstallDir) && Directory.Exists(newInstallDir) && game.InstallDirectory != newInstallDir) { game.InstallDirectory = newInstallDir; changed = true; Logger.Debug($"Обновлён путь установки для {game.Name}"); }

                        // An exe is only looked for when no play action exists, so an action the
                        // user set is kept. The exe that PATH names is picked, else the first
                        // top-level .exe, and the order comes from the file system.
                        if (game.GameActions == null || !game.GameActions.Any(a => a.IsPlayAction))
                        {
                            string exeToAdd = null;
                            string workingDir = null;
                            if (!string.IsNullOrEmpty(game.InstallDirectory) && Directory.Exists(game.InstallDirectory))
                            {
                                var files = Directory.GetFiles(game.InstallDirectory, "*.exe", SearchOption.TopDirectoryOnly);
                                // When the folder has no top-level exe, nothing is added, and the
                                // game stays without a play action until a later sync finds one.
                                if (files.Length > 0) { exeToAdd = rowExe ?? files[0]; workingDir = game.InstallDirectory; }
                            }
                            if (!string.IsNullOrEmpty(exeToAdd))
                            {
                                // The whole collection is swapped, so any non-play actions the
                                // game had are replaced by this single action.
                                var playAction = new GameAction { Name = "Играть", Type = GameActionType.File, Path = exeToAdd, WorkingDir = workingDir, IsPlayAction = true };
                                game.GameActions = new ObservableCollection<GameAction> { playAction };
                                // Sets the same action through a property named Actions when the
                                // Game type has a writable one; otherwise the lookup yields null
                                // and nothing happens. A failure is only logged, since GameActions
                                // is already set.
                                try { var prop = game.GetType().GetProperty("Actions"); if (prop != null && prop.CanWrite) prop.SetValue(game, new ObservableCollection<GameAction> { playAction }); } catch (Exception ex) { Logger.Error(ex, "Ошибка добавления в Actions"); }
                                changed = true;
                                Logger.Info($"Добавлено действие «Играть» для {game.Name} (было отключено)");
                            }
                        }
                    }
                    else
                    {
                        // A disabled row strips this plugin's game of its installed flag, folder
                        // and all actions, so no play button is shown. Re-enabling the row lets
                        // the branch above rebuild them on a later sync, as long as PATH still
                        // resolves.
                        if (game.IsInstalled) { game.IsInstalled = false; changed = true; }
                        if (!string.IsNullOrEmpty(game.InstallDirectory)) { game.InstallDirectory = null; changed = true; }
                        if (game.GameActions?.Count > 0)
                        {
                            game.GameActions = null;
                            try { var prop = game.GetType().GetProperty("Actions"); if (prop != null && prop.CanWrite) prop.SetValue(game, null); } catch (Exception ex) { Logger.Error(ex, "Ошибка удаления из Actions"); }
                            changed = true;
                            Logger.Info($"Игра {game.Name} отключена, кнопка «Играть» скрыта");
                        }
                    }
                }

                // Links are rebuilt from scratch and assigned even when empty, replacing links
                // added elsewhere. A difference in links alone does not count toward updated.
                var links = new ObservableCollection<Link>();
                if (!string.IsNullOrWhiteSpace(row.SAVES_PATH)) links.Add(new Link("Путь сохранений", row.SAVES_PATH));
                if (!string.IsNullOrWhiteSpace(row.VERSION)) links.Add(new Link("Версия", row.VERSION));
                if (!string.IsNullOrWhiteSpace(row.GAMEPAD_SUPPORT)) links.Add(new Link("Поддержка геймпада", row.GAMEPAD_SUPPORT));
                if (!string.IsNullOrWhiteSpace(row.ENABLED)) links.Add(new Link("Включена", row.ENABLED));
                game.Links = links;
                PlayniteApi.Database.Games.Update(game);

                if (changed) updated++;
            }
            return updated;
        }

        /// <summary>
        /// Adds a game for each CSV row whose trimmed name and install folder are not yet in the
        /// database. Existing names and folders are collected once from all games and extended as
        /// rows are accepted, so of two rows with the same name or folder only the first is
        /// imported. FullSync's index does the opposite and keeps the last. New games are gathered
        /// first and added after the loop.
        /// </summary>
        private int ImportNewGames(List<CsvGameEntry> rows, Dictionary<string, CsvGameEntry> csvById)
        {
            int added = 0;
            try
            {
                var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var existingInstallDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in PlayniteApi.Database.Games) { if (!string.IsNullOrEmpty(g.Name)) existingNames.Add(g.Name); if (!string.IsNullOrEmpty(g.InstallDirectory)) existingInstallDirs.Add(g.InstallDirectory); }
                var gamesToAdd = new List<Game>();

                foreach (var row in rows)
                {
                    string name = row.NAME?.Trim();
                    if (string.IsNullOrEmpty(name)) continue;
                    // The name check covers games from every library, so a row named like a game
                    // Playnite already has from elsewhere is never imported.
                    if (existingNames.Contains(name)) { Logger.Debug($"Игра '{name}' уже есть, пропускаем."); continue; }

                    string rawPath = row.PATH?.Trim().Trim('"', ' ');
                    if (string.IsNullOrEmpty(rawPath)) { Logger.Warn($"Для игры '{name}' не указан путь, пропускаем."); continue; }

                    // PATH may be a folder or an exe file. Anything else that exists on disk, such
                    // as a text file, is skipped below.
                    bool isDirectory = Directory.Exists(rawPath);
                    bool isFile = File.Exists(rawPath);
                    if (!isDirectory && !isFile) { Logger.Warn($"Путь '{rawPath}' для игры '{name}' не существует, пропускаем."); continue; }

                    string installDir = null;
                    string exePath = null;
                    string workingDir = null;
                    if (isDirectory)
                    {
                        installDir = rawPath;
                        var files = Directory.GetFiles(installDir, "*.exe", SearchOption.TopDirectoryOnly);
                        // The first top-level exe in file system order becomes the launch target.
                        // A folder without one is still imported, just with no play action.
                        if (files.Length > 0) { exePath = files[0]; workingDir = installDir; Logger.Debug($"Для игры '{name}' найден exe: {exePath}"); }
                        else { Logger.Warn($"В папке '{installDir}' нет exe-файлов. Действие запуска не будет добавлено."); }
                    }
                    else if (isFile && Path.GetExtension(rawPath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        exePath = rawPath;
                        // GetDirectoryName returns null for a root path, which the check below
                        // catches. For example, 'D:\Games\X\x.exe' gives the folder 'D:\Games\X'.
                        installDir = Path.GetDirectoryName(rawPath);
                        workingDir = installDir;
                        Logger.Debug($"Для игры '{name}' exe: {exePath}, папка установки: {installDir}");
                    }
                    else { Logger.Warn($"Путь '{rawPath}' для игры '{name}' не является папкой и не exe-файлом, пропускаем."); continue; }

                    if (string.IsNullOrEmpty(installDir)) { Logger.Warn($"Для игры '{name}' не удалось определить папку установки, пропускаем."); continue; }

                    // Folder strings compare ignoring case but otherwise exactly, so 'D:\Games\X'
                    // and 'D:\Games\X\' count as different folders.
                    if (existingInstallDirs.Contains(installDir)) { Logger.Debug($"Папка установки '{installDir}' уже используется, пропускаем."); continue; }

                    // A null ID (no ID column or a short row) is taken as empty, so the game is kept
                    // across syncs like one with an empty ID and is matched by name.
                    string externalId = row.ID?.Trim() ?? "";
                    bool isInstalled = (row.ENABLED?.Trim() == "1" || string.Equals(row.ENABLED?.Trim(), "true", StringComparison.OrdinalIgnoreCase));

                    // A disabled game is stored without a folder. Its folder is still recorded in
                    // existingInstallDirs below, though, so another row with the same folder is
                    // skipped in this run.
                    var newGame = new Game(name)
                    {
                        PluginId = Id,
                        GameId = externalId,
                        IsInstalled = isInstalled,
                        InstallDirectory = isInstalled ? installDir : null,
                        Notes = $"Импортировано из CSV. ID: {externalId}" + (isInstalled ? "" : " (Игра отключена, для игры требуется свой Steam аккаунт, запуск из Playnite не возможен)")
                    };

                    // The play action is added only for enabled rows whose exe still exists at
                    // this point.
                    if (isInstalled && !string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                    {
                        var playAction = new GameAction { Name = "Играть", Type = GameActionType.File, Path = exePath, WorkingDir = workingDir ?? installDir, IsPlayAction = true };
                        // If setting GameActions throws, the same action is tried through a
                        // writable Actions property. Both failures are logged, and the game is
                        // still imported without the action.
                        try { newGame.GameActions = new ObservableCollection<GameAction> { playAction }; }
                        catch { try { var prop = newGame.GetType().GetProperty("Actions"); if (prop != null && prop.CanWrite) prop.SetValue(newGame, new ObservableCollection<GameAction> { playAction }); } catch (Exception ex) { Logger.Error(ex, $"Не удалось добавить действие для игры {name}"); } }
                        Logger.Debug($"Для игры '{name}' добавлено действие запуска: {exePath}");
                    }
                    else if (!isInstalled) { Logger.Info($"Игра '{name}' отключена (ENABLED=0), кнопка «Играть» не добавлена, статус установки = false."); }
                    else { Logger.Warn($"Для игры '{name}' не найден исполняемый файл, кнопка «Играть» не будет работать."); }

                    // The ID is also stored as a tag, so GetLanvoDexIdFromGame can still find it
                    // if GameId is empty. An existing tag with the same name is reused, so all
                    // rows with an empty ID share the tag 'LanvoDexId:'.
                    string tagName = $"LanvoDexId:{externalId}";
                    var tag = PlayniteApi.Database.Tags.FirstOrDefault(t => t.Name == tagName);
                    if (tag == null) { tag = new Tag(tagName); PlayniteApi.Database.Tags.Add(tag); }
                    newGame.TagIds = new List<Guid> { tag.Id };

                    var links = new ObservableCollection<Link>();
                    if (!string.IsNullOrWhiteSpace(row.SAVES_PATH)) links.Add(new Link("Путь сохранений", row.SAVES_PATH));
                    if (!string.IsNullOrWhiteSpace(row.VERSION)) links.Add(new Link("Версия", row.VERSION));
                    if (!string.IsNullOrWhiteSpace(row.GAMEPAD_SUPPORT)) links.Add(new Link("Поддержка геймпада", row.GAMEPAD_SUPPORT));
                    if (!string.IsNullOrWhiteSpace(row.ENABLED)) links.Add(new Link("Включена", row.ENABLED));
                    // Unlike UpdateAllGames, Links is left unset when no field has a value.
                    if (links.Any()) newGame.Links = links;

                    gamesToAdd.Add(newGame);
                    existingNames.Add(name);
                    existingInstallDirs.Add(installDir);
                }

                if (gamesToAdd.Count == 0) { return 0; }
                // Games are added only after every row is checked, all within the caller's
                // buffered update.
                foreach (var game in gamesToAdd) { PlayniteApi.Database.Games.Add(game); Logger.Info($"Добавлена игра: {game.Name}"); }
                added = gamesToAdd.Count;
                Logger.Info($"Импортировано {added} новых игр.");
            }
            catch (Exception ex) { Logger.Error(ex, "Ошибка при импорте новых игр"); }
            return added;
        }

        /// <summary>
        /// Prefers GameId and falls back to the LanvoDexId tag. Returns null when the game has
        /// neither, and an empty string when the tag carries an empty ID.
        /// </summary>
        private string GetExternalId(Game game)
        {
            if (!string.IsNullOrEmpty(game.GameId)) return game.GameId;
            return GetLanvoDexIdFromGame(game);
        }

        /// <summary>
        /// Looks the starting game up by name only, for games of any library. With no match, or
        /// before the first sync has finished, the game starts without any check.
        /// </summary>
        public override void OnGameStarting(OnGameStartingEventArgs args)
        {
            var game = args.Game;
            if (_csvByName.TryGetValue(game.Name, out var row))
            {
                bool isEnabled = (row.ENABLED?.Trim() == "1" || string.Equals(row.ENABLED?.Trim(), "true", StringComparison.OrdinalIgnoreCase));
                // A disabled game is not started: the message is shown, startup is cancelled and
                // the pre-launch steps are skipped.
                if (!isEnabled) { args.CancelStartup = true; PlayniteApi.Dialogs.ShowMessage("Игра отключена, для игры требуется свой Steam аккаунт, запуск из Playnite не возможен.", "LanvoDex CSV Importer"); return; }
                // Runs only for enabled rows, and the handler returns only after any pre-launch
                // tools have exited.
                ExecutePreLaunchScripts(game, row);
            }
        }

        /// <summary>
        /// Only two names, compared ignoring case, get pre-launch work; every other game passes
        /// through untouched. Each branch runs a restore and then a conversion as two tasks, each
        /// waited on before the next starts, so the launch waits for both.
        /// </summary>
        private void ExecutePreLaunchScripts(Game game, CsvGameEntry row)
        {
            try
            {
                if (game.Name.Equals("PRAGMATA", StringComparison.OrdinalIgnoreCase))
                {
                    // The id and the save path both come from SAVES_PATH. A missing value gives
                    // the fixed fallback id and an empty path.
                    string steamId = ExtractSteamId(row.SAVES_PATH);
                    string savePath = row.SAVES_PATH ?? "";
                    Logger.Info($"Выполнение предзапускных скриптов для PRAGMATA (steamId={steamId}, savePath={savePath})");

                    // This runs inside OnGameStarting and blocks the calling thread until the
                    // external tool exits, so a hung tool delays the handler indefinitely. Errors
                    // are logged and swallowed, so the next step runs even if the restore failed.
                    Task.Run(() =>
                    {
                        try
                        {
                            // Output and error are redirected and read asynchronously with no
                            // handlers attached. This drains the pipes so the child does not stall
                            // on a full buffer; the text itself is discarded and only the exit
                            // code is logged.
                            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = @"C:\lanvodex\ludusavi\ludusavi.exe",
                                Arguments = @"restore --name PRAGMATA",
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true
                            }))
                            {
                                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                                process.WaitForExit();
                                Logger.Info($"Ludusavi restore для PRAGMATA завершён с кодом {process.ExitCode}");
                            }
                        }
                        catch (Exception ex) { Logger.Error(ex, "Ошибка выполнения Ludusavi restore для PRAGMATA"); }
                    }).Wait();

                    Task.Run(() =>
                    {
                        try
                        {
                            // The restore step above is waited on with .Wait() before this task
                            // starts, so the conversion always runs on saves that ludusavi has
                            // already put in place; running both at once would convert stale
                            // files.
                            // Quotes and spaces are removed from the id.
                            string safeSteamId = steamId.Replace("\"", "").Replace(" ", "");
                            string safeSavePath = savePath.Replace("\"", "");
                            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = @"C:\lanvodex\save-convert\save-convert.exe",
                                ArgumentList = { "-" + safeSteamId, "-" + safeSavePath, "-pragmata", "-silent" },
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true
                            }))
                            {
                                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                                process.WaitForExit();
                                Logger.Info($"Конвертация для PRAGMATA завершена с кодом {process.ExitCode}");
                            }
                        }
                        catch (Exception ex) { Logger.Error(ex, "Ошибка выполнения конвертации для PRAGMATA"); }
                    }).Wait();
                }
                else if (game.Name.Equals("Resident Evil Requiem", StringComparison.OrdinalIgnoreCase))
                {
                    // Same two steps as the branch above, with the restore name 'Resident Evil 9
                    // Requiem' and the converter flag '-re9'.
                    string steamId = ExtractSteamId(row.SAVES_PATH);
                    string savePath = row.SAVES_PATH ?? "";
                    Logger.Info($"Выполнение предзапускных скриптов для Resident Evil Requiem (steamId={steamId}, savePath={savePath})");

                    Task.Run(() =>
                    {
                        try
                        {
                            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = @"C:\lanvodex\ludusavi\ludusavi.exe",
                                Arguments = @"restore --name ""Resident Evil 9 Requiem""",
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true
                            }))
                            {
                                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                                process.WaitForExit();
                                Logger.Info($"Ludusavi restore для RE9 завершён с кодом {process.ExitCode}");
                            }
                        }
                        catch (Exception ex) { Logger.Error(ex, "Ошибка выполнения Ludusavi restore для RE9"); }
                    }).Wait();

                    Task.Run(() =>
                    {
                        try
                        {
                            string safeSteamId = steamId.Replace("\"", "").Replace(" ", "");
                            string safeSavePath = savePath.Replace("\"", "");
                            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = @"C:\lanvodex\save-convert\save-convert.exe",
                                ArgumentList = { "-" + safeSteamId, "-" + safeSavePath, "-re9", "-silent" },
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true
                            }))
                            {
                                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                                process.WaitForExit();
                                Logger.Info($"Конвертация для RE9 завершена с кодом {process.ExitCode}");
                            }
                        }
                        catch (Exception ex) { Logger.Error(ex, "Ошибка выполнения конвертации для RE9"); }
                    }).Wait();
                }
            }
            catch (Exception ex) { Logger.Error(ex, "Ошибка выполнения предзапускных скриптов"); }
        }

        private string ExtractSteamId(string savePath)
        {
            if (string.IsNullOrEmpty(savePath)) return "809943303";
            string normalized = savePath.Replace('/', '\\');
            int marker = normalized.IndexOf(@"Steam\userdata\", StringComparison.OrdinalIgnoreCase);
            if (marker != -1)
            {
                int start = marker + @"Steam\userdata\".Length;
                string sub = normalized.Substring(start);
                int slash = sub.IndexOf('\\');
                if (slash != -1) return sub.Substring(0, slash);
                return sub;
            }
            if (normalized.IndexOf("GSE Saves", StringComparison.OrdinalIgnoreCase) != -1) return "22202";
            return "809943303";
        }

        /// <summary>
        /// Scans the game's tags in order and returns the text after the first 'LanvoDexId:'
        /// prefix, matched ignoring case, so 'LanvoDexId:42' gives '42'. Tag ids that no longer
        /// resolve are skipped by the null check.
        /// </summary>
        private string GetLanvoDexIdFromGame(Game game)
        {
            if (game.TagIds == null) return null;
            foreach (var tagId in game.TagIds)
            {
                var tag = PlayniteApi.Database.Tags.Get(tagId);
                if (tag != null && tag.Name.StartsWith("LanvoDexId:", StringComparison.OrdinalIgnoreCase))
                    return tag.Name.Substring("LanvoDexId:".Length);
            }
            return null;
        }

        /// <summary>
        /// Reads the file as UTF-8 and locates columns by header name, trimmed and compared in
        /// upper case, so 'name' and ' Name ' both match NAME. Rows are split on every ';' and each
        /// field loses surrounding quotes and spaces. A missing column, or a row shorter than the
        /// header, leaves that property null. Blank lines are skipped, an empty file gives an empty
        /// list, and read errors reach FullSync's catch.
        /// </summary>
        private List<CsvGameEntry> ParseCsv(string path)
        {
            var games = new List<CsvGameEntry>();
            var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            if (lines.Length == 0) return games;
            var headers = lines[0].Split(';');
            int idIdx = -1, nameIdx = -1, pathIdx = -1, savesIdx = -1, gamepadIdx = -1, verIdx = -1, enabledIdx = -1;
            for (int i = 0; i < headers.Length; i++)
            {
                string h = headers[i].Trim().ToUpperInvariant();
                // A header name that appears twice keeps the later column index.
                if (h == "ID") idIdx = i;
                else if (h == "NAME") nameIdx = i;
                else if (h == "PATH") pathIdx = i;
                else if (h == "SAVES_PATH") savesIdx = i;
                else if (h == "GAMEPAD_SUPPORT") gamepadIdx = i;
                else if (h == "VERSION") verIdx = i;
                else if (h == "ENABLED") enabledIdx = i;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split(';');
                var entry = new CsvGameEntry();
                if (idIdx >= 0 && idIdx < parts.Length) entry.ID = parts[idIdx].Trim('"', ' ');
                if (nameIdx >= 0 && nameIdx < parts.Length) entry.NAME = parts[nameIdx].Trim('"', ' ');
                if (pathIdx >= 0 && pathIdx < parts.Length) entry.PATH = parts[pathIdx].Trim('"', ' ');
                if (savesIdx >= 0 && savesIdx < parts.Length) entry.SAVES_PATH = parts[savesIdx].Trim('"', ' ');
                if (gamepadIdx >= 0 && gamepadIdx < parts.Length) entry.GAMEPAD_SUPPORT = parts[gamepadIdx].Trim('"', ' ');
                if (verIdx >= 0 && verIdx < parts.Length) entry.VERSION = parts[verIdx].Trim('"', ' ');
                if (enabledIdx >= 0 && enabledIdx < parts.Length) entry.ENABLED = parts[enabledIdx].Trim('"', ' ');
                games.Add(entry);
            }
            return games;
        }

        /// <summary>
        /// One CSV row. Each property holds the field text with outer quotes and spaces trimmed, or
        /// null when the column or field is absent.
        /// </summary>
        private class CsvGameEntry
        {
            public string ID { get; set; }
            public string NAME { get; set; }
            public string PATH { get; set; }
            public string SAVES_PATH { get; set; }
            public string GAMEPAD_SUPPORT { get; set; }
            public string VERSION { get; set; }
            public string ENABLED { get; set; }
        }
    }
}
