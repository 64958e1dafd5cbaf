/*
 * Downloads and installs a game's extra files, its full client and the launcher's own executable
 * from an HTTPS update server, with a local-folder copy mode for tests. CheckForUpdatesAsync does
 * nothing until SetCurrentGame has supplied a game name; it then runs CheckFolderExtrasAsync,
 * which syncs the folders named in downloadlist.txt, then the client game files, then the full
 * client. Every transfer goes through DownloadUrlToFileAsync into a .part file, with Range resume
 * and retries, before archives are extracted or files are moved into place. Per-folder state files
 * record each installed file-list line, so later runs fetch only changed files. The download loops
 * write shared byte counters and a phase name, and a 100 ms DispatcherTimer reads them to drive
 * the window's progress bars. CancelAll and a small JSON state file let an interrupted download
 * pause and resume.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace LandeRia
{
    /// <summary>
    /// One instance serves the game last passed to SetCurrentGame. The extras, patch and
    /// full-client routines all reset and reuse the same counters, timer field, stop flag and
    /// cancellation source when they start.
    /// </summary>
    public class UpdateManager
    {
        private MainWindow mainWindow;
        private HttpClient httpClient;
        /// <summary>
        /// A new timer is created on the dispatcher at the start of each download run and stopped
        /// at its end; UiTimer_Tick also returns early once IsDownloading is false.
        /// </summary>
        private DispatcherTimer? uiTimer;
        /// <summary>
        /// Makes the non-forced launcher check run once per instance; a forced check skips both
        /// reading and setting it.
        /// </summary>
        private bool selfUpdateChecked;
        /// <summary>
        /// This is set before the fetch is awaited, so archive_ext.txt is requested at most once
        /// per instance, even when the request fails and the built-in extensions stay in use.
        /// </summary>
        private bool _archiveExtsLoaded;

        public string UpdateBaseUrl { get; set; } = "https://update.launcher.example/Updater/";
        /// <summary>
        /// When true, CheckForUpdatesAsync copies files from LocalTestDir after the extras step and
        /// does not query manifest.json.
        /// </summary>
        public bool UseLocalTestMode { get; set; } = false;
        public string LocalTestDir { get; set; } = @"E:\TOOLS\FenveRaUpdater";

        // Server-URLs: Updater/<Spiel>/ für Extras, Updater/Launcher/ für den Launcher.
        public string UpdaterBaseUrl { get; set; } = "https://update.launcher.example/Updater/";
        /// <summary>
        /// Server subfolder whose file list CheckLauncherSelfUpdateAsync searches for a new
        /// launcher executable.
        /// </summary>
        public string LauncherFolderName { get; set; } = "Launcher";
        /// <summary>Basis für den FullClient-Download.</summary>
        public string FullClientBaseUrl { get; set; } = "https://update.launcher.example/Updater/";
        /// <summary>
        /// Starts as a case-insensitive copy of the built-in ArchiveExtensions.
        /// EnsureArchiveExtsAsync may replace the whole set, and after that only the server's list,
        /// plus the fixed .tar.* double extensions, decides IsArchiveName.
        /// </summary>
        private HashSet<string> _archiveExts = new(ArchiveExtensions, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads one extension per line from archive_ext.txt under UpdaterBaseUrl, with a
        /// cache-busting query appended (for example "?_=" plus the current Unix seconds). Blank
        /// lines and lines starting with # or ; are skipped, and a missing dot is added, so "zip"
        /// and ".ZIP" both become an entry that matches ".zip" case-insensitively.
        /// </summary>
        private async Task EnsureArchiveExtsAsync()
        {
            if (_archiveExtsLoaded) return;
            _archiveExtsLoaded = true;
            string? txt = await TryGetStringAsync(CacheBust(UpdaterBaseUrl + "archive_ext.txt"));
            if (string.IsNullOrWhiteSpace(txt)) return;
            var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in txt.Replace("\r", "").Split('\n'))
            {
                string e = raw.Trim();
                if (e.Length == 0 || e.StartsWith("#") || e.StartsWith(";")) continue;
                if (!e.StartsWith(".")) e = "." + e;
                list.Add(e);
            }
            // The set is only replaced when at least one entry was parsed. A missing, empty or
            // comment-only file therefore keeps the defaults.
            if (list.Count > 0) _archiveExts = list;
        }

        // ── Download status (sichtbar in der Info-Blase) ──
        private long totalBytesToDownload;
        /// <summary>
        /// Bytes counted toward totalBytesToDownload. Transfers, completed leftovers found on disk,
        /// resumed partial files and, during full-client extraction, written archive entries all
        /// add to it.
        /// </summary>
        private long downloadedBytes;
        private double lastSpeed;
        private DateTime lastSpeedUpdate;
        /// <summary>
        /// patchTotalBytes and patchDownloadedBytes feed bar 2 for the current file or archive;
        /// each loop resets them per file.
        /// </summary>
        private long patchTotalBytes;
        private long patchDownloadedBytes;
        /// <summary>
        /// Snapshot of patchDownloadedBytes at the last speed sample. Each loop resets it per file,
        /// together with patchDownloadedBytes, so the next speed delta starts from zero.
        /// </summary>
        private long lastPatchBytes;
        private long extractBaseBytes;
        /// <summary>
        /// UiTimer_Tick recolors the bars by speed only while this is "download".
        /// </summary>
        private string _phase = "";
        /// <summary>
        /// Set at the start of each download routine and cleared before its timer is stopped.
        /// </summary>
        public bool IsDownloading { get; private set; }

        /// <summary>Aktive Download-Phase steuert die Patch-Fortschrittsleiste:
        /// download = Blau (Internetverkehr), extract = Orange, copy = Gold, replace = Rot.</summary>
        private void Phase(string name)
        {
            // The name is stored so UiTimer_Tick knows when to override the tint with speed
            // colors. The extract, copy and replace tints set here stay until the next Phase call,
            // and any other name, including "", passes null to SetProgressTint.
            _phase = name;
            mainWindow.SetProgressTint(name switch
            {
                "download" => Colors.DodgerBlue,
                "extract" => Colors.Orange,
                "copy" => Colors.Gold,
                "replace" => Colors.Tomato,
                _ => null,
            });
        }
        public string LastMessage { get; private set; } = "";

        public UpdateManager(MainWindow window)
        {
            mainWindow = window;
            // The client comes from the window with a two-hour timeout and is used for every
            // request made here: file lists, manifests and file bodies.
            httpClient = window.CreateHttpClient(TimeSpan.FromHours(2));
        }

        private string? currentGameName = "";
        /// <summary>
        /// Path of a file inside the game folder. Its directory is the game root used as the
        /// install target, and install paths fall back to AppPaths.UpdatesDir when this file does
        /// not exist.
        /// </summary>
        private string? currentGamePath = "";

        /// <summary>
        /// Replaced with the NoExtract list each time a downloadlist.txt is fetched. If a later
        /// fetch fails, the patterns from the previous read remain.
        /// </summary>
        private List<string> keepPackedPatterns = new();

        public void SetCurrentGame(string gameName, string gamePath)
        {
            currentGameName = gameName;
            currentGamePath = gamePath;
        }

        /// <summary>
        /// Prüft die Extras des gestarteten Spiels (downloadlist.txt) per HTTPS.
        /// Fortsetzbar (Range), Fortschritt/Geschwindigkeit in der Info-Blase.
        /// forceClient = Download-Button: Vollclient-Marker ignorieren.
        /// </summary>
        public async Task CheckForUpdatesAsync(bool forceClient = false)
        {
            if (string.IsNullOrEmpty(currentGameName)) return;
            // Cleared at each start, so a CancelAll from an earlier run does not block this one;
            // CancelAll during this run sets it again.
            dlStopRequested = false;

            // Extras, client game files and the full client are handled first. The local test copy
            // and manifest.json run only if no stop was requested meanwhile.
            await CheckFolderExtrasAsync(forceClient);

            if (dlStopRequested)
            {
                // The forceClient value is stored so that a resumed run can tell whether the
                // paused run was a forced client download.
                SaveDlState(forceClient);
                mainWindow.ShowUpdateStatus($"{currentGameName}-Download: pausiert - ↻ setzt fort.", warning: true);
                return;
            }

            if (UseLocalTestMode)
            {
                // Lokaler Testserver: downloadlist.txt im Spieleordner
                await CheckLocalGameDirAsync();
                return;
            }

            // manifest.json (Updater/<Spiel>/) pro Spiel
            try
            {
                // This uses UpdateBaseUrl and the raw game name, not the ServerFolderNames
                // mapping. For a game named "X", it fetches UpdateBaseUrl + "X/manifest.json".
                string manifestUrl = UpdateBaseUrl + currentGameName + "/manifest.json";
                string json = await httpClient.GetStringAsync(manifestUrl);

                var doc = JsonSerializer.Deserialize<JsonElement>(json);
                // Expects {"files":[{"name","url","size","target"?,"type"?}]}. A missing name, url
                // or size throws, and the catch below drops the whole manifest. An omitted target
                // installs into the game folder, and an omitted type becomes "patch".
                if (doc.TryGetProperty("files", out var filesElement))
                {
                    var fileList = new List<UpdateFile>();
                    foreach (var f in filesElement.EnumerateArray())
                    {
                        fileList.Add(new UpdateFile
                        {
                            FileName = f.GetProperty("name").GetString() ?? "",
                            Url = f.GetProperty("url").GetString() ?? "",
                            Size = f.GetProperty("size").GetInt64(),
                            TargetSubfolder = f.TryGetProperty("target", out var t) ? (t.GetString() ?? "") : "",
                            Type = f.TryGetProperty("type", out var tp) ? (tp.GetString() ?? "patch") : "patch"
                        });
                    }
                    if (fileList.Count > 0) await DownloadFilesAsync(fileList);
                }
            }
            catch { /* Manifest nicht vorhanden − überspringen */ }
        }

        /// <summary>
        /// Lokaler Testserver: Dateien werden aus `LocalTestDir\<Spiel>` kopiert statt
        /// über HTTPS geladen. Kopiert werden nur Dateien, deren Größe am Ziel abweicht.
        /// </summary>
        private async Task CheckLocalGameDirAsync()
        {
            // The caller has already returned when currentGameName is empty, which is why the
            // null-forgiving operator holds here.
            string gameDir = Path.Combine(LocalTestDir, currentGameName!);
            if (!Directory.Exists(gameDir)) return;

            // Lokal muss das Manifest im Spieleordner liegen (z.B. FenveRaUpdater\FlyFF Dev\downloadlist.txt).
            string manifestPath = Path.Combine(gameDir, "downloadlist.txt");
            if (!File.Exists(manifestPath)) return;

            var lines = await File.ReadAllLinesAsync(manifestPath);
            var fileList = new List<UpdateFile>();
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                // Line format is "name|target|type", where name is relative to the game's test
                // folder. For example, "a.dll|Interface" gives target "Interface" and type
                // "patch". Lines naming a file that does not exist in the test folder are skipped.
                string[] parts = line.Split('|');
                if (parts.Length < 1) continue;

                string name = parts[0].Trim();
                string target = parts.Length > 1 ? parts[1].Trim() : "";
                string type = parts.Length > 2 ? parts[2].Trim() : "patch";

                // In lokalem Testmodus: Url = vollständiger lokaler Pfad, Größe = Datei-Länge
                string srcPath = Path.Combine(gameDir, name);
                if (!File.Exists(srcPath)) continue;

                var fi = new FileInfo(srcPath);
                fileList.Add(new UpdateFile
                {
                    FileName = name,
                    Url = srcPath,
                    Size = fi.Length,
                    TargetSubfolder = target,
                    Type = type
                });
            }

            // Nur Dateien mit abweichender Größe zur Kopie vorschlagen ("download" fürs UI).
            var needList = new List<UpdateFile>();
            foreach (var f in fileList)
            {
                string dest = GetInstallPath(f);
                // Only the length is compared. A changed file with the same size as the installed
                // one is not copied.
                if (!File.Exists(dest) || new FileInfo(dest).Length != f.Size)
                    needList.Add(f);
            }
            if (needList.Count > 0) await DownloadFilesAsync(needList);
        }

        /// <summary>Zielpfad einer Updatedatei: im Client-Ordner (`currentGamePath`-basiert) falls bekannt,
        /// sonst als Fallback im Updates-Ordner (AppPaths.UpdatesDir).</summary>
        private string GetInstallPath(UpdateFile file)
        {
            // The target subfolder is only honored when currentGamePath names an existing file.
            // For example, game file "D:\G\game.exe" with target "Data" and name "a.dll" gives
            // "D:\G\Data\a.dll"; otherwise the result is UpdatesDir\a.dll. DownloadFileAsync
            // applies the same rule, so the size check and the write agree.
            if (!string.IsNullOrEmpty(currentGamePath) && File.Exists(currentGamePath))
            {
                string? gameDir = Path.GetDirectoryName(currentGamePath);
                string dir = string.IsNullOrEmpty(file.TargetSubfolder)
                    ? gameDir!
                    : Path.Combine(gameDir!, file.TargetSubfolder);
                return Path.Combine(dir, file.FileName);
            }
            return Path.Combine(AppPaths.UpdatesDir, file.FileName);
        }

        /// <summary>Lädt die Updates herunter. Die Statusanzeige wechselt in den Download-Modus
        /// (Fortschritt + Geschwindigkeit in der Info-Blase).</summary>
        public async Task DownloadFilesAsync(List<UpdateFile> files)
        {
            IsDownloading = true;
            // Resets the shared counters for this run. lastSpeedUpdate is restarted so the first
            // speed sample is not measured against a stale time.
            totalBytesToDownload = files.Sum(f => f.Size);
            downloadedBytes = 0;
            patchTotalBytes = 0;
            patchDownloadedBytes = 0;
            lastSpeedUpdate = DateTime.Now;

            // Download-Anzeige starten (Progressbars + Geschwindigkeit/Rest in der Info-Blase)
            Application.Current.Dispatcher.Invoke(() =>
            {
                mainWindow.SwitchToDownloadModePublic();
                uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                uiTimer.Tick += UiTimer_Tick;
                uiTimer.Start();
            });
            mainWindow.ShowUpdateStatus($"Lade Updates für {currentGameName} herunter... ({files.Count} Datei(en))", warning: false);

            Phase("download");
            // An existing token source is reused, so CancelAll's cancel still reaches this loop;
            // the source is disposed and nulled when the loop ends.
            if (dlCts == null) dlCts = new CancellationTokenSource();
            bool cancelled = false;
            bool failed = false;
            foreach (var file in files)
            {
                if (dlStopRequested) { cancelled = true; break; }
                patchTotalBytes = file.Size;
                patchDownloadedBytes = 0;
                lastPatchBytes = 0;
                try
                {
                    await DownloadFileAsync(file);
                }
                catch (OperationCanceledException) { cancelled = true; break; }
                catch { failed = true; /* Datei überspringen, falls Download fehlschlägt */ }
                // Nur den noch nicht gezählten Rest der Datei dazurechnen
                downloadedBytes += file.Size - patchDownloadedBytes;
            }
            dlCts?.Dispose();
            dlCts = null;

            IsDownloading = false;

            Phase("");

            // Download-Anzeige beenden
            Application.Current.Dispatcher.Invoke(() =>
            {
                uiTimer?.Stop();
                mainWindow.HideDlStats();
            });

            // Pause and failure both save resume state with fullClient = false. Only a run with no
            // cancellation and no failure clears that state and reports completion.
            if (cancelled)
            {
                SaveDlState(false);
                mainWindow.ShowUpdateStatus($"{currentGameName}-Update: pausiert - ↻ setzt fort.", warning: true);
            }
            else if (failed)
            {
                SaveDlState(false);
                mainWindow.ShowUpdateStatus($"{currentGameName}-Update: unvollständig - ↻ setzt fort.", warning: true);
            }
            else
            {
                ClearDlState();
                ShowCompletionMessage(files.Count);
            }
        }

        /// <summary>Lädt eine Datei per HTTPS. Im lokalen Testmodus
        /// wird sie aus LocalTestDir kopiert. Fortsetzbar (Range).</summary>
        private async Task DownloadFileAsync(UpdateFile file)
        {
            string installDir;
            if (!string.IsNullOrEmpty(currentGamePath) && File.Exists(currentGamePath))
            {
                string? gameDir = Path.GetDirectoryName(currentGamePath);
                installDir = string.IsNullOrEmpty(file.TargetSubfolder)
                    ? gameDir!
                    : Path.Combine(gameDir!, file.TargetSubfolder);
            }
            else
            {
                // Fallback: Updates-Ordner
                installDir = AppPaths.UpdatesDir;
            }
            string destPath = Path.Combine(installDir, file.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

            // The file is copied locally only in test mode and when Url is an existing file path;
            // otherwise Url is fetched over HTTP even in test mode.
            if (UseLocalTestMode && File.Exists(file.Url))
            {
                // Lokaler Testserver: von LocalTestDir\<Spiel> nach `installDir` kopieren
                using var fs = new FileStream(file.Url, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, useAsync: true);
                await CopyStreamWithProgressAsync(fs, destPath);
                return;
            }

            // Ein Teilstand liegt in der .part-Datei, nie in der installierten Datei.
            string tmpPath = destPath + ".part";
            // Passing the expected size lets a complete leftover .part be accepted without a
            // request. Moving it over destPath afterwards means the installed file is never seen
            // half-written. Without a token source, the token falls back to None.
            await DownloadUrlToFileAsync(file.Url, tmpPath, true, file.Size, dlCts?.Token ?? CancellationToken.None);
            File.Move(tmpPath, destPath, true);
        }
        private async Task CopyStreamWithProgressAsync(Stream contentStream, string localPath)
        {
            // FileMode.Create truncates the target. Both counters grow per chunk, so
            // DownloadFilesAsync's remainder addition adds nothing after a complete copy.
            using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
            byte[] buffer = new byte[65536];
            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                downloadedBytes += bytesRead;
                patchDownloadedBytes += bytesRead;
            }
        }

        /// <summary>
        /// Prüft per HTTPS die Dateiliste des Launcher-Ordners auf eine neue LandeRia.exe.
        /// Weicht sie von der gespeicherten Signatur ab, wird sie geladen, per Hilfsskript
        /// nach dem Beenden ersetzt und neu gestartet.
        /// </summary>
        /// <param name="force">
        /// false: `selfUpdateChecked` ist nach dem ersten Durchlauf true → no-op.
        /// true: Flag ignorieren und neu installieren.
        /// </param>
        /// <returns>true, wenn ein Launcher-Update gestartet wurde (App wird beendet)</returns>
        public async Task<bool> CheckLauncherSelfUpdateAsync(bool force = false)
        {
            // Without force, the first call sets the flag and later calls return false at once.
            // With force, the flag is neither read nor set, and the signature, hash and size
            // shortcuts below are all skipped.
            if (!force)
            {
                if (selfUpdateChecked) return false;
                selfUpdateChecked = true;
            }
            try
            {
                // Pfad der GERADE LAUFENDEN Datei (kann in Debug ..\bin\Debug\... sein)
                string? exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath)) return false;
                string exeName = Path.GetFileName(exePath);

                AppPaths.EnsureDataDir();
                // The .ver file holds the file-list line of the remote executable last installed.
                // That line serves as the version signature.
                string verFile = AppPaths.LauncherVerFile;

                // Passing useHash adds "&hash=1" when falling back to files.php, so the third
                // column can carry the SHA-256 used below.
                var remoteFiles = await FetchFolderFileListAsync(LauncherFolderName, null, true);
                if (remoteFiles == null || remoteFiles.Count == 0) return false;

                // Die .exe mit dem gleichen Namen wie die laufende Datei
                var remoteExe = remoteFiles.FirstOrDefault(f => !f.RelPath.Contains('/')
                    && string.Equals(f.RelPath, exeName, StringComparison.OrdinalIgnoreCase));
                remoteExe ??= remoteFiles.FirstOrDefault(f => !f.RelPath.Contains('/')
                    && f.RelPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                if (remoteExe == null) return false;

                string installedSig = File.Exists(verFile)
                    ? (await File.ReadAllTextAsync(verFile)).Trim() : "";
                if (!force && installedSig == remoteExe.StateLine) return false;

                // Hash der laufenden Datei stimmt bereits → nur .ver nachtragen
                if (!force && !string.IsNullOrEmpty(remoteExe.Sha256)
                    && string.Equals(await Task.Run(() => Sha256File(exePath)), remoteExe.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    await File.WriteAllTextAsync(verFile, remoteExe.StateLine);
                    return false;
                }
                // Ohne gespeicherte Signatur: läuft die Datei schon mit der Remote-Größe,
                // wird .ver einmalig initialisiert, statt sich blind neu herunterzuladen.
                if (!force && installedSig.Length == 0 && File.Exists(exePath)
                    && new FileInfo(exePath).Length == remoteExe.Size)
                {
                    await File.WriteAllTextAsync(verFile, remoteExe.StateLine);
                    return false;
                }

                mainWindow.ShowUpdateStatus(force ? "Launcher-Neuinstallation wird heruntergeladen…" : "Launcher-Update wird heruntergeladen...", false);
                string url = ServerFolderUrl(LauncherFolderName) + Uri.EscapeDataString(remoteExe.RelPath);
                string newPath = exePath + ".new";
                // Ein Rest eines früheren Laufs kann von einer anderen Version stammen: neu laden.
                try { File.Delete(newPath); } catch { }
                await DownloadUrlToFileAsync(url, newPath);

                // Version erst schreiben, wenn der Austausch gelingt
                string verTmp = newPath + ".ver";
                // The signature is staged beside the .new file. The script moves it over the .ver
                // file only after the executable has been replaced, so a failed swap leaves the
                // old signature in place.
                await File.WriteAllTextAsync(verTmp, remoteExe.StateLine);

                // Hilfsskript: alte .exe beendet sich → ersetzen → neu starten → löschen
                string batPath = Path.Combine(Path.GetTempPath(), "fenvera_launcher_update.bat");
                var bat = new StringBuilder();
                bat.AppendLine("@echo off");
                bat.AppendLine(":waitloop");
                bat.AppendLine("timeout /t 1 /nobreak >nul");
                bat.AppendLine($"move /y \"{newPath}\" \"{exePath}\" >nul 2>&1");
                bat.AppendLine("if errorlevel 1 goto waitloop");
                bat.AppendLine($"move /y \"{verTmp}\" \"{verFile}\" >nul 2>&1");
                bat.AppendLine($"start \"\" \"{exePath}\"");
                bat.AppendLine("del \"%~f0\"");
                await File.WriteAllTextAsync(batPath, bat.ToString());

                var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + batPath + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                System.Diagnostics.Process.Start(psi);

                // Shutting down on the UI thread lets this process exit, which releases the
                // executable so that the script's move can succeed.
                Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                return true;
            }
            catch { return false; }
        }

        private static string Sha256File(string path)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // The file is opened with read and write sharing, so it can be read alongside other
            // open handles. The hex result is lower-cased, while callers compare it
            // case-insensitively.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }

        /// <summary>Server-Ordnernamen der Spiele</summary>
        private static readonly Dictionary<string, string> ServerFolderNames =
            new(StringComparer.OrdinalIgnoreCase)
            {
                { "WoW Classic",      "World of Warcraft/WoW Classic" },
                { "WoW TBC",          "World of Warcraft/WoW TBC" },
                { "WoW Legion",       "World of Warcraft/WoW Legion" },
                { "WoW Cataclysm",    "World of Warcraft/WoW Cata" },
                { "FlyFF",            "FlyFF for Fun" },
                { "Aion",             "Aion Unique" },
                { "Minecraft",        "Minecraft" },
                { "GTA San Andreas",  "GTA San Andreas" },
                { "GTA IV",           "GTA IV" },
            };
        /// <summary>Liest das Update-Manifest aus downloadlist.txt.</summary>
        private LauncherManifest ParseUpdateManifest(string text)
        {
            // Handles four line kinds. A "# Launcher: x" header is read before comments are
            // skipped. "[name]" starts a section. "N. DLN Link: path" or "N) Download = path" adds
            // a folder. Other lines are split into key and value at the first '=', or at the first
            // ':' when there is no '='.
            var result = new LauncherManifest();
            // Section names are trimmed and lower-cased. Only ordner, downloads, folders and files
            // turn later plain key lines into folder entries.
            string section = "";   // "" = kopfblock, sonst "ordner" für [ordner]/[downloads]

            foreach (string line in text.Replace("\r", "").Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0) continue;

                // Validierungs-Kopf: "# Launcher: <Datei>"
                var hm = System.Text.RegularExpressions.Regex.Match(t, @"^#\s*Launcher\s*[:=]\s*(.+)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (hm.Success) { result.ExeUrl = hm.Groups[1].Value.Trim(); continue; }

                if (t.StartsWith("#") || t.StartsWith(";")) continue;

                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    section = t.Substring(1, t.Length - 2).Trim().ToLowerInvariant();
                    continue;
                }

                // Nummernliste: "3. DLN Link: /Updater/Zug1/"
                var num = System.Text.RegularExpressions.Regex.Match(t,
                    @"^\d+\s*[\.\)]\s*(?:DLN\s*Link|Download)\s*[:=]\s*(.+)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (num.Success)
                {
                    // Anything from "<--" to the end of the line is dropped. For example, "3. DLN
                    // Link: /Updater/Zug1/ <-- note" yields the path "/Updater/Zug1/" and the
                    // folder name "Zug1".
                    string cleaned = System.Text.RegularExpressions.Regex.Replace(
                        num.Groups[1].Value, @"<--.*$", "").Trim();
                    if (cleaned.Length > 0)
                        result.Folders.Add((cleaned, FolderNameFrom(cleaned)));
                    continue;
                }

                int eq = t.IndexOf('=');
                if (eq < 0) eq = t.IndexOf(':');
                // The split point must be after the first character; a line starting with '=' or
                // ':' becomes a key with an empty value. For example, "Version = 1.2.3" gives key
                // "Version" and value "1.2.3".
                string key = (eq > 0 ? t.Substring(0, eq) : t).Trim();
                string val = eq > 0 ? t.Substring(eq + 1).Trim() : "";
                string kl = key.ToLowerInvariant();

                bool multiFolder = section == "ordner" || section == "downloads"
                                || section == "folders" || section == "files";

                if (kl == "keeppacked" || kl == "noextract" || kl == "packed")
                {
                    foreach (string pat in val.Split(new[] { ',', ';' },
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        result.NoExtract.Add(pat);
                }
                else if (!multiFolder && kl == "version")
                {
                    // Values that Version.TryParse rejects are ignored, and the previous value
                    // stays.
                    if (Version.TryParse(val, out var ver)) result.Version = ver;
                }
                else if (!multiFolder && (kl == "exeurl" || kl == "exe" || kl == "exename" || kl == "launcher"))
                {
                    result.ExeUrl = val;
                }
                else if (multiFolder)
                {
                    string folderName = val.Length > 0 ? val : FolderNameFrom(key);
                    result.Folders.Add((key, folderName));
                }
            }
            return result;
        }

        /// <summary>True, wenn die Datei laut Manifest (keeppacked/noextract) gepackt bleiben soll.</summary>
        private bool KeepPacked(string relPath)
        {
            // The file name is the text after the last '/', or the whole path when there is no
            // slash.
            string fileName = relPath.Substring(relPath.LastIndexOf('/') + 1);
            foreach (string pattern in keepPackedPatterns)
            {
                // Backslashes become '/'. Regex.Escape turns '*' and '?' into "\*" and "\?", which
                // are then swapped for ".*" and ".". For example, "*.pak" becomes "^.*\.pak$".
                // Testing both the path and the bare name lets "*.pak" match "Data/a.pak", and
                // ".*" can also span '/'. With no patterns, the result is false.
                string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern.Replace('\\', '/'))
                    .Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(relPath, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    || System.Text.RegularExpressions.Regex.IsMatch(fileName, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>https://host/Updater/&lt;Ordner&gt;/</summary>
        private string ServerFolderUrl(string serverRelDir, string? baseUrl = null)
        {
            // Empty segments are dropped and each segment is escaped, so "/Client/My Game/Game/"
            // becomes base + "/Client/My%20Game/Game/". The trailing slash lets callers append a
            // file name or an escaped relative path directly.
            var segs = serverRelDir.Split('/', StringSplitOptions.RemoveEmptyEntries)
                                   .Select(Uri.EscapeDataString);
            return (baseUrl ?? UpdaterBaseUrl).TrimEnd('/') + "/" + string.Join("/", segs) + "/";
        }

        /// <summary>Cache-Buster für Dateien, die sich auf dem Server ändern.</summary>
        private static string CacheBust(string url) =>
            url + (url.Contains('?') ? "&" : "?") + "_=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string FolderNameFrom(string serverPath)
        {
            // Returns the last path segment: "/Updater/Zug1/" gives "Zug1", and a path without '/'
            // is returned trimmed. When the last segment is blank, the trimmed input is returned
            // instead.
            string s = serverPath.Trim().TrimEnd('/');
            int p = s.LastIndexOf('/');
            string name = p >= 0 ? s.Substring(p + 1) : s;
            return string.IsNullOrWhiteSpace(name) ? s : name;
        }

        /// <summary>Liest die Dateiliste einer Server-Ordner-URL: zuerst &lt;Ordner&gt;/files.txt,
        /// sonst files.php?d=&lt;Ordner&gt;.</summary>
        private async Task<List<ExtraFile>?> FetchFolderFileListAsync(string serverRelDir, string? baseUrl = null, bool useHash = false)
        {
            // files.txt is tried first. The files.php fallback passes the folder as one escaped
            // value, so "Client/My Game" is sent as "Client%2FMy%20Game". A null result means
            // neither source answered successfully, while an empty list means a reachable list
            // with no usable lines.
            string? txt = await TryGetStringAsync(ServerFolderUrl(serverRelDir, baseUrl) + "files.txt");
            if (txt == null)
            {
                string b = (baseUrl ?? UpdaterBaseUrl).TrimEnd('/');
                string q = "?d=" + Uri.EscapeDataString(serverRelDir.Trim('/'))
                         + (useHash ? "&hash=1" : "");
                txt = await TryGetStringAsync(b + "/files.php" + q);
            }
            if (txt == null) return null;

            var result = new List<ExtraFile>();
            foreach (string raw in txt.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Line format is "relPath|size|sha256?". Lines whose size is not a number are
                // dropped. The whole trimmed line is kept as StateLine and compared verbatim with
                // installed-state entries, so any change in size, hash or text triggers a
                // reinstall.
                string[] c = line.Split('|');
                if (c.Length >= 2 && long.TryParse(c[1].Trim(), out long size))
                    result.Add(new ExtraFile
                    {
                        RelPath = c[0].Trim().Replace('\\', '/'),
                        Size = size,
                        Sha256 = c.Length > 2 ? c[2].Trim() : "",
                        StateLine = line,
                    });
            }
            return result;
        }

        /// <summary>Lädt fehlende/geänderte Extras eines Ordners und legt sie unter targetDir ab (fortsetzbar).</summary>
        private async Task InstallExtraFilesAsync(string serverRelDir, string targetDir,
            List<ExtraFile> files, Dictionary<string, string> state)
        {
            IsDownloading = true;
            totalBytesToDownload = files.Sum(f => f.Size);
            downloadedBytes = 0;
            patchTotalBytes = 0;
            patchDownloadedBytes = 0;
            lastSpeedUpdate = DateTime.Now;

            Application.Current.Dispatcher.Invoke(() =>
            {
                mainWindow.SwitchToDownloadModePublic();
                uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                uiTimer.Tick += UiTimer_Tick;
                uiTimer.Start();
            });
            // The status update and the rest of the per-file loop follow the same reset, timer and
            // outcome pattern as DownloadFilesAsync, with state kept per file.
            mainWindow.ShowUpdateStatus($"Lade Extras für {currentGameName} herunter... ({files.Count} Datei(en))");

            Phase("download");
            Directory.CreateDirectory(targetDir);
            int fileIndex = 0;
            if (dlCts == null) dlCts = new CancellationTokenSource();
            bool cancelled = false;
            bool failed = false;
            foreach (var f in files)
            {
                if (dlStopRequested) { cancelled = true; break; }
                fileIndex++;
                patchTotalBytes = f.Size;
                patchDownloadedBytes = 0;
                lastPatchBytes = 0;
                mainWindow.ShowUpdateStatus(
                    $"Lade {fileIndex}/{files.Count}: {f.RelPath} ({f.Size / 1024} KB)");
                try
                {
                    // Each relative-path segment is escaped separately, which keeps the '/'
                    // separators in the URL.
                    string url = ServerFolderUrl(serverRelDir) + string.Join("/", f.RelPath.Split('/').Select(Uri.EscapeDataString));
                    // CombineUnder rejects paths such as "../x" that resolve outside targetDir.
                    // The thrown IOException is counted as a failed file, and the loop moves on.
                    string destPath = CombineUnder(targetDir, f.RelPath)
                        ?? throw new IOException("Pfad außerhalb des Zielordners: " + f.RelPath);
                    string tmpPath = destPath + ".part";
                    await DownloadUrlToFileAsync(url, tmpPath, withProgress: true, expectedSize: f.Size, ct: dlCts.Token);
                    // Archives are extracted relative to targetDir itself, not relative to the
                    // archive's own subfolder, after any single wrapper folder has been stripped.
                    // The .part file is then deleted, so no copy of the archive is kept.
                    if (IsArchiveName(f.RelPath) && !KeepPacked(f.RelPath))
                    {
                        Phase("extract");
                        ExtractArchive(tmpPath, targetDir);
                        File.Delete(tmpPath);
                        Phase("download");
                    }
                    else
                    {
                        bool exists = File.Exists(destPath);
                        Phase(exists ? "replace" : "copy");
                        mainWindow.ShowUpdateStatus($"{(exists ? "Ersetze" : "Kopiere")} {fileIndex}/{files.Count}: {f.RelPath}");
                        // The old file is moved to targetDir\old first, so the move below never
                        // overwrites without a backup, unless the backup fails silently.
                        if (exists) BackupExistingFile(destPath, targetDir);
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                        File.Move(tmpPath, destPath, true);
                        Phase("download");
                    }

                    // State is saved after every finished file, so a paused or failed run resumes
                    // without repeating it. Entries for files that the server no longer lists stay
                    // in the state.
                    state[f.RelPath] = f.StateLine;
                    SaveInstalledState(targetDir, state);
                }
                catch (OperationCanceledException) { cancelled = true; break; }
                catch { failed = true; /* Datei überspringen, nächster Aufruf setzt fort */ }
            }

            dlCts?.Dispose();
            dlCts = null;
            IsDownloading = false;
            Phase("");
            Application.Current.Dispatcher.Invoke(() =>
            {
                uiTimer?.Stop();
                mainWindow.HideDlStats();
            });

            if (cancelled)
            {
                SaveDlState(false);
                mainWindow.ShowUpdateStatus("Extras-Download pausiert - ↻ setzt fort.", warning: true);
            }
            else if (failed)
            {
                SaveDlState(false);
                mainWindow.ShowUpdateStatus("Extras-Download unvollständig - ↻ setzt fort.", warning: true);
            }
            else
            {
                ClearDlState();
                mainWindow.ShowHintBubble($"Extras für {currentGameName} installiert. Bitte das Spiel neu starten.",
                    false, false, false, false, false, true, null, null, false, false);
            }
        }

        /// <summary>HTTPS-Download: streamt nach destPath, setzt einen
        /// vorhandenen Teilstand per Range-Header fort (akzeptiert 206 oder normalen 200-Neustart),
        /// zählt downloadedBytes/patchDownloadedBytes fürs UI. Bei
        /// erwarteter Größe wird das Vorhandene erst geprüft — bereits vollständige Teile werden
        /// ohne Netz-Zugriff übernommen.</summary>
        private async Task DownloadUrlToFileAsync(string url, string destPath, bool withProgress = false,
            long expectedSize = -1, CancellationToken ct = default)
        {
            // Up to eight attempts, each rechecking the size of the partial file on disk. A 416
            // response retries immediately, while other errors wait 1.5 s first. Cancellation is
            // rethrown at once without a retry.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            Exception? lastError = null;
            for (int attempt = 1; attempt <= 8; attempt++)
            {
                long existing = File.Exists(destPath) ? new FileInfo(destPath).Length : 0L;
                // A partial file of exactly the expected size is complete. It is counted and
                // accepted without a request, which is how completed files from a cancelled run
                // are taken over.
                if (expectedSize > 0 && existing == expectedSize)
                {
                    // Bereits vollständig (z. B. aus abgebrochenem Lauf)
                    downloadedBytes += existing;
                    patchDownloadedBytes = patchTotalBytes > 0 ? patchTotalBytes : existing;
                    return;
                }
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    // For example, a 40 MB .part file sends "Range: bytes=41943040-", asking only
                    // for the rest.
                    if (existing > 0)
                        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
                    using var response = await httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

                    // 416 means the server has nothing past the offset. With an unknown or
                    // matching size, the file counts as finished; otherwise the file is deleted,
                    // and the loop starts again from byte zero.
                    if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        if (expectedSize < 0 || existing == expectedSize) return; // schon fertig
                        try { File.Delete(destPath); } catch { }
                        continue; // von vorn laden
                    }
                    response.EnsureSuccessStatusCode();

                    // A 206 response appends; a plain 200 rewrites the file from the start.
                    // Example with 100 MB expected and 40 MB on disk from an earlier run: 206 adds
                    // the 40 MB once, then streams 60 MB, for 100 MB in total. A 200 after 30 MB
                    // streamed in this run subtracts those 30 MB before rewriting. The
                    // patchDownloadedBytes == 0 test keeps a retry within the same run from
                    // counting the existing bytes twice.
                    bool resume = existing > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                    var mode = resume ? FileMode.Append : FileMode.Create;
                    // Beim Neustart (kein 206) den bereits gezählten Teilstand wieder abziehen;
                    // ein Rest aus einem früheren Lauf ist noch nicht gezählt.
                    if (!resume && existing > 0)
                    {
                        downloadedBytes -= patchDownloadedBytes;
                        patchDownloadedBytes = 0;
                    }
                    else if (resume && patchDownloadedBytes == 0)
                    {
                        downloadedBytes += existing;
                        patchDownloadedBytes += existing;
                    }

                    using var src = await response.Content.ReadAsStreamAsync(ct);
                    if (withProgress)
                    {
                        using var dst = new FileStream(destPath, mode, FileAccess.Write, FileShare.None, 262144, useAsync: true);
                        byte[] buffer = new byte[262144];
                        int n;
                        while ((n = await src.ReadAsync(buffer, ct)) > 0)
                        {
                            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                            downloadedBytes += n;
                            patchDownloadedBytes += n;
                        }
                    }
                    else
                    {
                        // Without withProgress, the body is copied without touching the counters;
                        // the launcher self-update uses this path.
                        using var dst = new FileStream(destPath, mode, FileAccess.Write, FileShare.None, 65536, useAsync: true);
                        await src.CopyToAsync(dst, ct);
                    }
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    lastError = ex;
                    // The log shows the attempt number and the whole megabytes already on disk
                    // when the attempt began.
                    mainWindow.Log($"Download {url} Versuch {attempt}/{8} nach {existing / 1048576} MB: {ex.Message}");
                    await Task.Delay(1500);
                }
            }
            // After eight failed attempts, the last error is rethrown. The .part file stays on
            // disk, so a later run can resume from it.
            throw lastError ?? new Exception("Download fehlgeschlagen");
        }

        private void ExtractArchive(string archivePath, string targetDir)
        {
            // This synchronous variant is used for extras. It does no per-entry progress counting,
            // unlike ExtractArchiveAsync.
            using var archive = ArchiveFactory.OpenArchive(archivePath);
            var entries = archive.Entries.Where(e => !e.IsDirectory).ToList();

            // Wrapper-Ordner im Archiv erkennen und entfernen (z.B. "BaseDLL/Graphics.dll" → "Graphics.dll")
            string stripPrefix = "";
            // Only the first entry's top folder is tested, and the prefix is stripped only if
            // every entry starts with it. "BaseDLL/a.dll" and "BaseDLL/sub/b.dll" lose "BaseDLL/",
            // but one entry at the root keeps every key unchanged.
            if (entries.Count > 0)
            {
                string first = entries[0].Key!.Replace('\\', '/');
                int slash = first.IndexOf('/');
                if (slash > 0)
                {
                    string candidate = first.Substring(0, slash + 1);
                    if (entries.All(e => e.Key!.Replace('\\', '/').StartsWith(candidate, StringComparison.OrdinalIgnoreCase)))
                        stripPrefix = candidate;
                }
            }

            // The trailing separator makes a sibling such as "C:\Game2" fail the prefix test
            // against "C:\Game". Entries resolving outside targetDir are skipped rather than
            // written.
            string fullRoot = Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar;
            foreach (var entry in entries)
            {
                string key = entry.Key!.Replace('\\', '/');
                if (stripPrefix.Length > 0) key = key.Substring(stripPrefix.Length);
                if (key.Length == 0) continue; // Eintrag nur der Wrapper-Ordner selbst

                string fullPath = Path.GetFullPath(Path.Combine(targetDir, key.Replace('/', Path.DirectorySeparatorChar)));
                if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) continue; // Zip-Slip

                // Each file that an entry replaces is first moved to targetDir\old, and then the
                // entry is written with overwrite enabled.
                BackupExistingFile(fullPath, targetDir);
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                entry.WriteToFile(fullPath, new SharpCompress.Common.ExtractionOptions { Overwrite = true });
            }
        }

        /// <summary>Verschiebt vorhandene Datei nach &lt;Zielordner&gt;\old\&lt;relpath&gt;.</summary>
        private static void BackupExistingFile(string destPath, string targetDir)
        {
            try
            {
                // For example, targetDir "T" and destPath "T\Data\a.dll" give "T\old\Data\a.dll".
                // Files already under old are left alone, so backups are not nested. The
                // overwriting move keeps only the last replaced version, and any error is ignored
                // so that the install continues.
                if (!File.Exists(destPath)) return;
                string root = Path.GetFullPath(targetDir);
                string rel = Path.GetRelativePath(root, destPath);
                if (rel.StartsWith("old" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
                string backupPath = Path.Combine(root, "old", rel);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                File.Move(destPath, backupPath, true);
            }
            catch { }
        }

        /// <summary>
        /// Entpackt ein Archiv im Hintergrund direkt von der Platte, jeden Eintrag in eine eigene
        /// <see cref="FileStream"/>. Fortschritt: alle Einträge bilden einen gemeinsamen Balken —
        /// patchTotalBytes = Summe der Eintragsgrößen, patchDownloadedBytes und downloadedBytes
        /// steigen pro geschriebenem Chunk.
        /// </summary>
        private async Task ExtractArchiveAsync(string archivePath, string targetDir)
        {
            // The work runs on a thread-pool thread, so the UI stays responsive. Progress reaches
            // the timer through the shared counters.
            await Task.Run(() =>
            {
                using var archiveStream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 262144);
                using var archive = ArchiveFactory.OpenArchive(archiveStream);
                var entries = archive.Entries.Where(e => !e.IsDirectory).ToList();
                // Uses the sum of the entries' declared sizes as the estimate, at least 1. For
                // example, after a 1 GB archive download with 3 GB unpacked, bar 1's total grows
                // by 3 GB, and bar 2 restarts at 0 of 3 GB.
                long estTotal = Math.Max(entries.Sum(e => e.Size), 1);
                patchTotalBytes = estTotal;
                patchDownloadedBytes = 0;
                lastPatchBytes = 0;
                extractBaseBytes = downloadedBytes; // bereits geholte Bytes vor dem Entpacken merken
                totalBytesToDownload += estTotal;   // Gesamtzähler um das erwartete Entpacken erweitern

                // Wrapper-Ordner erkennen/entfernen (z.B. "TotalRefillX2/Meta/…" → "Meta/…")
                string stripPrefix = "";
                if (entries.Count > 0)
                {
                    string first = entries[0].Key!.Replace('\\', '/');
                    int slash = first.IndexOf('/');
                    if (slash > 0)
                    {
                        string candidate = first.Substring(0, slash + 1);
                        if (entries.All(e => e.Key!.Replace('\\', '/').StartsWith(candidate, StringComparison.OrdinalIgnoreCase)))
                            stripPrefix = candidate;
                    }
                }

                string fullRoot = Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar;
                int entryIndex = 0;
                foreach (var entry in entries)
                {
                    string key = entry.Key!.Replace('\\', '/');
                    if (stripPrefix.Length > 0) key = key.Substring(stripPrefix.Length);
                    if (key.Length == 0) continue;

                    entryIndex++;
                    // The status text updates on entries 1, 11, 21 and so on, and on the last
                    // entry, rather than on every entry.
                    if (entryIndex % 10 == 1 || entryIndex == entries.Count)
                        mainWindow.ShowUpdateStatus($"Entpacke {entryIndex}/{entries.Count}: {key}");

                    string fullPath = Path.GetFullPath(Path.Combine(targetDir, key.Replace('/', Path.DirectorySeparatorChar)));
                    if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) continue;

                    BackupExistingFile(fullPath, targetDir);
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                    using var dst = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 262144);
                    // The wrapper adds each written chunk to both counters. dst is disposed by its
                    // own using, because ProgressStream does not dispose its inner stream.
                    using var prog = new ProgressStream(dst, n =>
                    {
                        patchDownloadedBytes += n;
                        downloadedBytes += n; // Extract-Bytes in den Gesamtzähler aufnehmen
                    });
                    entry.WriteTo(prog);
                }
            });
        }

        // Erweiterungen die in beliebigen Ordnern als zu extrahierende Archive gelten
        private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".7z", ".rar", ".tar", ".gz", ".gzip", ".bz2", ".xz", ".cab", ".tgz"
        };

        /// <summary>True wenn der Dateiname NACH dem Übertragen entpackt werden muss.</summary>
        private bool IsArchiveName(string name)
        {
            // The .tar.* double extensions are checked first, so they count as archives even if a
            // server list replaces the set without ".gz". For example, "Data/Pack.ZIP" is tested
            // as ".zip".
            string lower = name.ToLowerInvariant();
            if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tar.bz2") || lower.EndsWith(".tar.xz"))
                return true;
            return _archiveExts.Contains(Path.GetExtension(lower));
        }

        /// <summary>Stream-Wrapper, der geschriebene Bytes für die Fortschrittsanzeige meldet.</summary>
        private class ProgressStream : Stream
        {
            private readonly Stream inner;
            private readonly Action<long> onWrite;
            public ProgressStream(Stream inner, Action<long> onWrite) { this.inner = inner; this.onWrite = onWrite; }
            /// <summary>
            /// The count is reported after the inner write returns; only this Write overload
            /// reports progress.
            /// </summary>
            public override void Write(byte[] b, int o, int c) { inner.Write(b, o, c); onWrite(c); }
            public override void Flush() => inner.Flush();
            public override int Read(byte[] b, int o, int c) => inner.Read(b, o, c);
            public override long Seek(long o, SeekOrigin s) => inner.Seek(o, s);
            public override void SetLength(long v) => inner.SetLength(v);
            public override bool CanRead => inner.CanRead;
            public override bool CanSeek => inner.CanSeek;
            public override bool CanWrite => inner.CanWrite;
            public override long Length => inner.Length;
            public override long Position { get => inner.Position; set => inner.Position = value; }
        }

        /// <summary>Installierter Stand eines Ordners (relPath → Zeile der Dateiliste).</summary>
        private System.Collections.Generic.Dictionary<string, string> LoadInstalledState(string targetDir)
        {
            // Keys are case-insensitive relative paths normalized to '/'. For example, the line
            // "Data/a.dll|1234|ab" is stored under "Data/a.dll" with the whole line as its value.
            // A missing or unreadable file gives an empty dictionary, so every file counts as
            // needed.
            var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = AppPaths.MarkerPath(InstalledStateFileName, targetDir);
            if (!File.Exists(path)) path = Path.Combine(targetDir, InstalledStateFileName); // Migration
            if (!File.Exists(path)) return dict;
            try
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int i = line.IndexOf('|');
                    // Schlüssel wie RelPath in FetchFolderFileListAsync: getrimmt, mit '/'
                    if (i > 0) dict[line.Substring(0, i).Trim().Replace('\\', '/')] = line;
                }
            }
            catch { }
            return dict;
        }
        private void SaveInstalledState(string targetDir, System.Collections.Generic.Dictionary<string, string> state)
        {
            // Only the stored lines are written, always to the AppPaths marker location, so a
            // state file read from targetDir is replaced there on the first save. Write errors are
            // ignored.
            try { File.WriteAllLines(AppPaths.MarkerPath(InstalledStateFileName, targetDir), state.Values); } catch { }
        }

        private async Task<string?> TryGetStringAsync(string url)
        {
            try
            {
                // A non-success status and any exception both give null, so callers cannot tell a
                // missing file from a network failure.
                HttpResponseMessage resp = await httpClient.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;
                return await resp.Content.ReadAsStringAsync();
            }
            catch { return null; }
        }

        private void UiTimer_Tick(object? sender, EventArgs e)
        {
            // Between runs the timer may still fire, but it leaves the bars unchanged.
            if (!IsDownloading) return;

            // Gesamt-Fortschritt (Leiste 1)
            double overallRatio = totalBytesToDownload > 0
                ? (double)downloadedBytes / totalBytesToDownload : 0;
            // Bars are 252 units wide. For example, 50 of 200 MB gives 0.25, a width of 63, and
            // the text "25%   50.0/200.0 MB".
            mainWindow.SetProgressBar1Width(252 * overallRatio);
            mainWindow.SetDlPercentText($"{(int)(overallRatio * 100)}%   {downloadedBytes / 1_048_576.0:F1}/{totalBytesToDownload / 1_048_576.0:F1} MB");

            // Patch-Fortschritt (Leiste 2)
            double patchRatio = patchTotalBytes > 0
                ? (double)patchDownloadedBytes / patchTotalBytes : 0;
            mainWindow.SetProgressBar2Width(252 * patchRatio);

            // Geschwindigkeit nur alle 500 ms neu berechnen.
            DateTime now = DateTime.Now;
            double elapsedSec = (now - lastSpeedUpdate).TotalSeconds;
            if (elapsedSec >= 0.5)
            {
                // Speed is taken from the current file's counter. A sample of 5 MB over 0.5 s
                // gives 10 MB/s, which is then shown until the next sample at least 0.5 s later.
                long bytesDelta = patchDownloadedBytes - lastPatchBytes;
                lastSpeed = bytesDelta / elapsedSec / 1_048_576.0; // MB/s
                lastPatchBytes = patchDownloadedBytes;
                lastSpeedUpdate = now;
                mainWindow.SetConnectionSpeed(lastSpeed);
            }

            // Geschwindigkeitsanzeige
            if (lastSpeed > 1024) mainWindow.SetDownloadSpeedText($"{lastSpeed / 1024:F2} GB/s");
            else if (lastSpeed > 0) mainWindow.SetDownloadSpeedText($"{lastSpeed:F1} MB/s");
            else mainWindow.SetDownloadSpeedText("0.0 MB/s");

            // Anzeige in der Info-Blase: Geschwindigkeit, Rest, Signal, Verbindung
            double remaining = Math.Max(0, totalBytesToDownload - downloadedBytes);
            // Below 0.05 MB/s the remaining time shows "--:--". For example, 300 MB remaining at 2
            // MB/s gives 150 s, shown as "2:30 min", and 7500 s is shown as "2h05m".
            double etaSec = lastSpeed > 0.05 ? remaining / (lastSpeed * 1_048_576.0) : -1;
            string eta = etaSec < 0 ? "--:--"
                : etaSec >= 3600 ? $"{(int)(etaSec / 3600)}h{(int)(etaSec % 3600 / 60):00}m"
                : $"{(int)(etaSec / 60)}:{(int)(etaSec % 60):00} min";
            int bars = mainWindow.ConnectionBars;
            // Five slots, so ConnectionBars is taken to be 0 to 5; 3 draws "▮▮▮▯▯".
            string signal = new string('▮', bars) + new string('▯', 5 - bars);
            mainWindow.UpdateDlStats(
                $"⬇ {lastSpeed:F1} MB/s    ⬆ -- MB/s\n" +
                $"Rest {eta}  •  {downloadedBytes / 1_048_576.0:F0}/{totalBytesToDownload / 1_048_576.0:F0} MB\n" +
                $"Signal {signal}  •  Verbindung {mainWindow.ConnectionSpeedMbps:F1} MB/s");

            // Segmented display is used when the current item is at least 262,144,000 bytes, which
            // is 250 MiB.
            mainWindow.SetSegmentedProgress(patchTotalBytes >= 262144000);
            // Während des Downloads färbt die Geschwindigkeit die Balken (grün/gelb/rot)
            if (_phase == "download")
            {
                // At 10 MB/s or more the color is green, from 3 MB/s amber, and below that red.
                var color = lastSpeed >= 10 ? Color.FromRgb(34, 197, 94)
                          : lastSpeed >= 3 ? Color.FromRgb(245, 158, 11)
                          : Color.FromRgb(239, 68, 68);
                mainWindow.SetProgressTint(color);
            }
        }

        private void ShowCompletionMessage(int fileCount)
        {
            if (fileCount > 0)
            {
                LastMessage = $"Download abgeschlossen: {fileCount} Datei(en) für {currentGameName} installiert. Bitte starte das Spiel neu, damit die Plugins aktiv werden.";
                mainWindow.ShowUpdateStatus(LastMessage, warning: false);
            }
        }

        // ── Downloadstatus (Neustart / Fortsetzen) ──────────────────────────────
        private const string InstalledStateFileName = ".fenvera_installed";
        /// <summary>
        /// Persisted as {"game": ..., "fullClient": ...} in AppPaths.DlStateFile.
        /// </summary>
        public record DlState(string Game, bool FullClient);

        /// <summary>
        /// Filled by ParseUpdateManifest. CheckFolderExtrasAsync reads Folders, as server path and
        /// target subfolder pairs, and NoExtract.
        /// </summary>
        private class LauncherManifest
        {
            public Version? Version;
            public string ExeUrl = "";
            public List<(string Path, string File)> Folders = new();
            public List<string> NoExtract = new();
        }

        /// <summary>
        /// StateLine is the verbatim file-list line, which serves as the file's signature in state
        /// and marker files.
        /// </summary>
        private class ExtraFile
        {
            public long Size;
            public string RelPath = "";
            public string Sha256 = "";
            public string StateLine = "";
        }

        /// <summary>Merkt sich laufenden Download für Neustart / Fortsetzen.</summary>
        /// <param name="fullClient">FullClient-Download</param>
        public void SaveDlState(bool fullClient)
        {
            try
            {
                AppPaths.EnsureDataDir();
                // A null game name is stored as "", which LoadDlState treats as no saved state.
                // Write errors are ignored.
                var payload = new { game = currentGameName ?? "", fullClient };
                File.WriteAllText(AppPaths.DlStateFile,
                    JsonSerializer.Serialize(payload));
            }
            catch { }
        }

        public static void ClearDlState()
        {
            try { File.Delete(AppPaths.DlStateFile); } catch { }
        }

        public static DlState? LoadDlState()
        {
            try
            {
                // Returns null when the file is missing or unparsable, when the game name is
                // empty, or when fullClient is not a boolean, because that throws and the catch
                // returns null.
                if (!File.Exists(AppPaths.DlStateFile)) return null;
                var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.DlStateFile)).RootElement;
                string game = doc.TryGetProperty("game", out var g) ? g.GetString() ?? "" : "";
                bool fc = doc.TryGetProperty("fullClient", out var f) && f.GetBoolean();
                return game.Length > 0 ? new DlState(game, fc) : null;
            }
            catch { return null; }
        }

        public void CancelAll()
        {
            // The flag is set first, so loops stop at their next check, and state is saved under
            // the kind of download now running. Cancelling the token then makes an in-flight
            // transfer throw OperationCanceledException.
            dlStopRequested = true;
            SaveDlState(fullClientRunning);
            try { dlCts?.Cancel(); } catch { }
        }

        /// <summary>
        /// This source is shared by all download routines and is null between runs; CancelAll
        /// cancels whichever one is current.
        /// </summary>
        private CancellationTokenSource? dlCts;
        private bool dlStopRequested;
        /// <summary>
        /// Set only while CheckFullClientAsync is downloading. It prevents a second full-client run
        /// and tells CancelAll to save fullClient = true.
        /// </summary>
        private bool fullClientRunning;

        /// <summary>Server-Ordner des gestarteten Spiels</summary>
        private string ServerGameFolder =>
            ServerFolderNames.TryGetValue(currentGameName ?? "", out var n) ? n : (currentGameName ?? "");

        /// <summary>Extras des gestarteten Spiels: Ordner aus downloadlist.txt (sonst alle Extras
        /// des Server-Ordners außer Update/) werden in den Spielordner synchronisiert, danach
        /// Client/&lt;Spiel&gt;/Game und der Vollclient.
        /// Mit forceClient=true werden Vollclient-Marker ignoriert.</summary>
        private async Task CheckFolderExtrasAsync(bool forceClient = false)
        {
            try
            {
                if (string.IsNullOrEmpty(currentGameName)) return;
                string? gameRoot = string.IsNullOrEmpty(currentGamePath) ? null : Path.GetDirectoryName(currentGamePath);
                if (string.IsNullOrEmpty(gameRoot)) return;
                // Reset here, so the value only reflects a full-client install finished during
                // this check.
                LastInstalledStarter = null;

                // === Update-Manifest vom Update-Ordner ===
                string baseDl = ServerFolderUrl(ServerGameFolder);
                // The cache-busting query makes the server return the current list rather than a
                // cached one.
                string? manifestTxt = await TryGetStringAsync(CacheBust(baseDl + "downloadlist.txt"));
                List<(string Path, string File)>? manifestFolders = null;

                // Vorrangig: Download-Zeilen aus dem Manifest.
                if (manifestTxt != null)
                {
                    var manifest = ParseUpdateManifest(manifestTxt);
                    // Paths are trimmed of spaces and slashes, so "/Mods/" and "Mods" name the
                    // same server folder.
                    manifestFolders = manifest.Folders
                        .Select(f => (f.Path.Trim().Trim('/'), f.File))
                        .ToList();
                    keepPackedPatterns = manifest.NoExtract;
                }
                if (manifestFolders != null && manifestFolders.Count > 0)
                {
                    foreach (var (relPath, subFolder) in manifestFolders)
                    {
                        if (dlStopRequested) return;
                        // The Update folder is handled by CheckFullClientAsync, and listed
                        // subfolders that are empty or unreachable are skipped.
                        if (relPath.Equals("Update", StringComparison.OrdinalIgnoreCase)) continue;
                        string serverRel = ServerGameFolder + "/" + relPath;
                        var files = await FetchFolderFileListAsync(serverRel);
                        if (files == null || files.Count == 0) continue;

                        // Without an explicit subfolder, the last path segment is used. For
                        // example, "Extras/Mods" installs into gameRoot\Mods, and a subfolder
                        // escaping gameRoot is skipped.
                        string subFolderName = string.IsNullOrWhiteSpace(subFolder)
                            ? FolderNameFrom(relPath)
                            : subFolder.Trim().Trim('/');
                        string? targetDir = CombineUnder(gameRoot, subFolderName);
                        if (targetDir == null) continue;
                        await SyncFolderAsync(serverRel, targetDir,
                            files.Where(f => !IsFullClientPath(f.RelPath)).ToList());
                    }
                }
                else if (!dlStopRequested)
                {
                    // Standard: alle Extras des Spiels in den Spielordner, in Unterordner, nicht Update
                    var files = await FetchFolderFileListAsync(ServerGameFolder);
                    if (files != null && files.Count > 0)
                    {
                        var filtered = files.Where(f => !IsFullClientPath(f.RelPath)).ToList();
                        if (filtered.Count > 0)
                            await SyncFolderAsync(ServerGameFolder, gameRoot, filtered);
                    }
                }

                // === Client-Dateien (Server-Ordner "Client/<Spiel>/Game") direkt in den Spielordner ===
                if (!dlStopRequested)
                {
                    // Client files come from FullClientBaseUrl and are placed directly in the game
                    // root, each with its own relative path.
                    string gameRel = "Client/" + ServerGameFolder + "/Game";
                    var gameFiles = await FetchFolderFileListAsync(gameRel, FullClientBaseUrl);
                    if (gameFiles != null && gameFiles.Count > 0)
                        await SyncFolderAsync(gameRel, gameRoot, gameFiles);
                }

                // === Vollclient ===
                if (!dlStopRequested)
                    await CheckFullClientAsync(gameRoot, forceClient);
            }
            catch { /* Konfiguration fehlt - überspringen */ }
        }

        private static bool IsFullClientPath(string relPath) =>
            relPath.StartsWith("Update/", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>Vollständiger Pfad von relPath unter baseDir, oder null, wenn er außerhalb liegt.</summary>
        private static string? CombineUnder(string baseDir, string relPath)
        {
            // "Data/a.dll" gives the full path under baseDir. "../x" resolves outside and gives
            // null, and an empty relPath gives baseDir itself.
            string root = Path.GetFullPath(baseDir);
            string full = Path.GetFullPath(Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar)));
            string rootSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            if (full.StartsWith(rootSep, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
                return full;
            return null;
        }

        /// <summary>
        /// Set only after a fully successful full-client install, to the file that FindStarter
        /// picked.
        /// </summary>
        public string? LastInstalledStarter { get; private set; }

        /// <summary>FullClient-Download: lädt die Originaldateien vom Server.
        /// Überspringt, wenn der Client bereits vollständig vorhanden ist.</summary>
        private async Task CheckFullClientAsync(string gameRoot, bool force = false)
        {
            // The server's archive extension list must be loaded before IsArchiveName runs below.
            await EnsureArchiveExtsAsync();
            // Suchpfade: Client/<Spiel>/Update, Client/<Spiel>, <Spiel>/Update
            string clientRel = "Client/" + ServerGameFolder + "/Update";
            List<ExtraFile>? files = await FetchFolderFileListAsync(clientRel, FullClientBaseUrl);
            string dlBase = FullClientBaseUrl;
            string usedRel = clientRel;
            // Tries Client/<folder>/Update, then Client/<folder>, then <folder>/Update on
            // FullClientBaseUrl, stopping at the first non-empty list. usedRel stays on the last
            // path tried.
            foreach (string alt in new[] { "Client/" + ServerGameFolder, ServerGameFolder + "/Update" })
            {
                if (files is { Count: > 0 }) break;
                files = await FetchFolderFileListAsync(alt, FullClientBaseUrl);
                usedRel = alt;
            }
            // When all three are empty, the last path, <folder>/Update, is tried on
            // UpdaterBaseUrl, and the file URLs below are built from that base.
            if (files == null || files.Count == 0)
            {
                // Fallback: Dateiliste über UpdaterBaseUrl holen
                files = await FetchFolderFileListAsync(usedRel);
                dlBase = UpdaterBaseUrl;
            }
            if (files == null || files.Count == 0)
            {
                return;
            }
            mainWindow.Log($"FullClient {ServerGameFolder}: {files.Count} Datei(en), Quelle={usedRel}");

            Directory.CreateDirectory(gameRoot);
            // Installationsmarker unter AppPaths;
            // alte Marker im Spielordner zählen weiter als vorhanden.
            string markerFile = AppPaths.MarkerPath(".fenvera_full_installed", gameRoot);
            string markerPath = File.Exists(markerFile) ? markerFile
                                : Path.Combine(gameRoot, ".fenvera_full_installed");
            // The joined list lines form the signature of the whole client, so any added, removed
            // or changed file makes the stored marker differ.
            string remoteSig = string.Join("\n", files.Select(f => f.StateLine));

            // Prüfen ob bereits vollständig installiert und identisch mit der Remote-Liste.
            // force (manueller Download-Klick): immer neu verifizieren.
            if (!force)
            {
                string prevSig = File.Exists(markerPath) ? (await File.ReadAllTextAsync(markerPath)).Trim() : "";
                bool have = prevSig.Length > 0;
                // "Vorhanden" = ein lauffähiger Client: irgendwo im Spielordner mindestens eine
                // .exe (z.B. WoW.exe), egal in welchem Unterordner.
                bool exeExists = Directory.EnumerateFiles(gameRoot, "*.exe", SearchOption.AllDirectories).Any();
                bool archivePending = files.Any(f => IsArchiveName(f.RelPath) && !KeepPacked(f.RelPath)
                    && File.Exists(Path.Combine(gameRoot, f.RelPath.Replace('/', Path.DirectorySeparatorChar))));

                if (have && prevSig == remoteSig && exeExists && !archivePending)
                {
                    mainWindow.Log($"FullClient {ServerGameFolder}: installiert, übersprungen");
                    return;
                }

                // Begonnener Download erkennen: fertige Dateien im State oder vorhandene .part-Dateien.
                var prevState = LoadInstalledState(gameRoot);
                // Files recorded as done with the same line, and leftover .part files, both mark a
                // download already in progress. The && groups before the ||.
                bool hasPartialUpdates = files.Any(f =>
                    prevState.TryGetValue(f.RelPath, out string? prevSig2) && prevSig2 == f.StateLine
                    || File.Exists(Path.Combine(gameRoot, f.RelPath.Replace('/', Path.DirectorySeparatorChar)) + ".part"));
                // A client present without a marker and with no download in progress is marked
                // with the current signature and left alone.
                if (!have && exeExists && !archivePending && !hasPartialUpdates)
                {
                    // Manuell vorhandener Client (kein Marker): nur einmal markieren
                    try { await File.WriteAllTextAsync(markerFile, remoteSig); } catch { }
                    mainWindow.Log($"FullClient {ServerGameFolder}: Client vorhanden (manuell), markiert");
                    return;
                }
            }
            else { mainWindow.Log($"FullClient {ServerGameFolder}: Download erzwungen (Download-Button)"); }
            // A second request during a running full-client download returns here, whether or not
            // force is set.
            if (fullClientRunning) { mainWindow.Log($"FullClient {ServerGameFolder}: Download läuft bereits, übersprungen"); return; }
            fullClientRunning = true;

            IsDownloading = true;
            totalBytesToDownload = files.Sum(f => f.Size);
            downloadedBytes = 0;
            patchTotalBytes = 0;
            patchDownloadedBytes = 0;
            lastSpeedUpdate = DateTime.Now;

            Application.Current.Dispatcher.Invoke(() =>
            {
                mainWindow.SwitchToDownloadModePublic();
                uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                uiTimer.Tick += UiTimer_Tick;
                uiTimer.Start();
            });
            mainWindow.ShowHintBubble(
                $"Lade {currentGameName}-Client herunter... ({totalBytesToDownload / 1_048_576} MB)",
                false, false, false, false, false, false, 298, null, false, false);

            Phase("download");
            bool ok = true;
            bool cancelled = false;
            int fileIndex = 0;
            // A fresh source is created even if one exists, so the token used below belongs to
            // this run.
            dlCts = new CancellationTokenSource();
            // Fortschritt wird nach jeder Datei gespeichert, so bleibt ein abgebrochener
            // Lauf auch ohne den Marker fortsetzbar
            var doneState = LoadInstalledState(gameRoot);
            foreach (var f in files)
            {
                if (dlStopRequested) { cancelled = true; break; }
                fileIndex++;
                // Bereits fertig (identische Signatur) → überspringen
                if (doneState.TryGetValue(f.RelPath, out string? doneSig) && doneSig == f.StateLine)
                {
                    // A file already done adds its size to bar 1, so the overall percentage stays
                    // correct while finished files are skipped.
                    downloadedBytes += f.Size;
                    mainWindow.Log($"FullClient {f.RelPath}: schon fertig (State), uebersprungen");
                    continue;
                }
                patchTotalBytes = f.Size;
                patchDownloadedBytes = 0;
                lastPatchBytes = 0;
                mainWindow.ShowUpdateStatus($"Lade {fileIndex}/{files.Count}: {f.RelPath} ({f.Size / 1_048_576} MB)");
                try
                {
                    string url = ServerFolderUrl(usedRel, dlBase) + string.Join("/", f.RelPath.Split('/').Select(Uri.EscapeDataString));
                    string destPath = CombineUnder(gameRoot, f.RelPath)
                        ?? throw new IOException("Pfad außerhalb des Zielordners: " + f.RelPath);
                    // Geladen wird in die .part-Datei, eine vorhandene alte Datei ist kein Teilstand.
                    string partPath = destPath + ".part";
                    mainWindow.Log($"FullClient DL start: {f.RelPath} -> {destPath} ({f.Size} B)");
                    await DownloadUrlToFileAsync(url, partPath, withProgress: true, expectedSize: f.Size, ct: dlCts.Token);
                    mainWindow.Log($"FullClient DL fertig: {f.RelPath}");
                    if (IsArchiveName(f.RelPath) && !KeepPacked(f.RelPath))
                    {
                        Phase("extract");
                        mainWindow.ShowUpdateStatus($"Entpacke {f.RelPath}...");
                        // Extraction writes into gameRoot, not the archive's own subfolder, and
                        // the .part file is removed only afterwards. An extraction error leaves it
                        // in place and marks the run as failed.
                        await ExtractArchiveAsync(partPath, gameRoot);
                        Phase("download");
                        mainWindow.Log($"FullClient entpackt: {f.RelPath}");
                        // Gepackte Datei nach dem Entpacken entfernen.
                        try { File.Delete(partPath); } catch { }
                    }
                    else
                    {
                        File.Move(partPath, destPath, true);
                        if (IsArchiveName(f.RelPath))
                            mainWindow.Log($"FullClient: {f.RelPath} bleibt gepackt (KeepPacked)");
                    }
                    // Fortschritt persistieren (Neustart sicher, ohne Doppeltdownload)
                    doneState[f.RelPath] = f.StateLine;
                    SaveInstalledState(gameRoot, doneState);
                }
                catch (OperationCanceledException) { ok = false; cancelled = true; Phase("download"); mainWindow.Log($"FullClient {f.RelPath}: abgebrochen (Rest bleibt fuer Fortsetzen)"); break; }
                catch (Exception ex) { ok = false; Phase("download"); mainWindow.Log($"FullClient {f.RelPath}: {ex.GetType().Name}: {ex.Message}"); }
            }

            dlCts?.Dispose();
            dlCts = null;
            IsDownloading = false;
            fullClientRunning = false;
            Phase("");
            Application.Current.Dispatcher.Invoke(() => { uiTimer?.Stop(); mainWindow.HideDlStats(); });

            // The marker is written only on full success, so a paused or failed run is checked
            // again next time, and doneState lets it skip finished files.
            if (cancelled)
            {
                SaveDlState(true);
                mainWindow.ShowUpdateStatus($"{currentGameName}-Client: pausiert - ↻ setzt fort.", warning: true);
            }
            else if (ok)
            {
                ClearDlState();
                // Erst jetzt als komplett installiert markieren, wenn alle Archive entpackt wurden
                try { await File.WriteAllTextAsync(markerFile, remoteSig); } catch { }
                // A game name starting with the prefix tested here makes FindStarter prefer an
                // .exe over batch files.
                LastInstalledStarter = FindStarter(
                    gameRoot, currentGameName!.StartsWith("WoW", StringComparison.OrdinalIgnoreCase));
                mainWindow.ShowUpdateStatus($"{currentGameName}-Client installiert - jetzt SPIEL STARTEN klicken.");
            }
            else
            {
                // Fehler: State persistieren, der nächste Lauf setzt bei den fehlenden Dateien fort
                SaveDlState(true);
                mainWindow.ShowUpdateStatus($"{currentGameName}-Client: Download unvollständig - ↻ setzt fort.", warning: true);
            }
        }

        /// <summary>Startdatei im Spiel-Ordner: (preferExe: erste .exe) > *join*.bat > *client*.bat > *.bat > erste .exe.</summary>
        public static string? FindStarter(string gameRoot, bool preferExe = false)
        {
            // Only the top folder of gameRoot is searched, and "first" follows the file system's
            // enumeration order. For example, with Start.bat and JoinServer.bat present,
            // JoinServer.bat wins because it contains "join".
            if (!Directory.Exists(gameRoot)) return null;
            if (preferExe)
            {
                string? firstExe = Directory.GetFiles(gameRoot, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (firstExe != null) return firstExe;
            }
            var allBats = Directory.GetFiles(gameRoot, "*.bat", SearchOption.TopDirectoryOnly);
            string? starter = allBats.FirstOrDefault(b => b.Contains("join", StringComparison.OrdinalIgnoreCase))
                              ?? allBats.FirstOrDefault(b => b.Contains("client", StringComparison.OrdinalIgnoreCase))
                              ?? allBats.FirstOrDefault();
            if (starter != null) return starter;
            return Directory.GetFiles(gameRoot, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault();
        }

        /// <summary>Startet die gefundene Startdatei des installierten Clients.</summary>
        private void RunBatch(string gameRoot)
        {
            // Uses the starter that CheckFullClientAsync found. A .bat runs through cmd /c in
            // gameRoot, and an .exe runs in its own folder. Other extensions start nothing, and
            // start errors are ignored.
            string? starter = LastInstalledStarter;
            if (starter == null) return;
            try
            {
                if (starter.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + starter + "\"")
                    {
                        WorkingDirectory = gameRoot, UseShellExecute = true
                    });
                else if (starter.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(starter)
                    {
                        WorkingDirectory = Path.GetDirectoryName(starter) ?? gameRoot, UseShellExecute = true
                    });
            }
            catch { }
        }

        /// <summary>Nur fehlende/geänderte Extras ziehen (State-Datei pro Ordner).</summary>
        private async Task SyncFolderAsync(string serverRelDir, string targetDir, List<ExtraFile> remoteFiles)
        {
            if (dlStopRequested) return;
            var state = LoadInstalledState(targetDir);
            // A file is needed when its path has no state entry or the stored line differs from
            // the current list line.
            var needed = remoteFiles.Where(f => !state.TryGetValue(f.RelPath, out var s) || s != f.StateLine).ToList();
            if (needed.Count == 0) return;
            // The loaded state dictionary is handed on, so new entries are added to it and saved
            // without dropping existing ones.
            await InstallExtraFilesAsync(serverRelDir, targetDir, needed, state);
        }
    }
}
