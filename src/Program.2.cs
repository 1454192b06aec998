/*
 * Represents one downloadable program in a launcher: it tracks the installed version read from a
 * local version.txt and the version published on the server, builds the program's menu panel, and
 * downloads and installs new builds. The constructor starts a task that starts a status check and,
 * on the dispatcher, builds the menu grid. CheckForUpdatesAsync refreshes both versions, compares
 * them, and rewires the update button between checking and updating. UpdateAsync downloads a
 * single exe or a zip, extracts it, writes version.txt and re-runs the status check. The UI flag
 * stays false until the grid exists, and SetUIAsync skips its work until then, so checks that
 * finish early touch no controls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace HexLauncher {
    public class Program {
        /// <summary>
        /// Shown to the user through ToString with underscores turned into spaces, so
        /// UPDATE_AVAILABLE displays as "UPDATE AVAILABLE".
        /// </summary>
        public enum Status {
            NOT_INSTALLED = 0,
            UPDATE_AVAILABLE = 1,
            INSTALLED = 2
        }

        public static string cssURL = "/stylesforcoolgames.css";
        /// <summary>
        /// Started once when the type is first used and shared by every program; the grid-container
        /// rule is widened to every div and "height: 100%;" is removed, and any exception yields an
        /// empty string so changelog pages still build without styling.
        /// </summary>
        public static Task<string> css = Task.Run(async () =>
        {
            try {
                using (HttpResponseMessage response = await MainWindow.httpClient.GetAsync("https://games.example" + cssURL))
                    return (await response.Content.ReadAsStringAsync()).Replace(".grid-container > div:not(#nobackground)", "div").Replace("height: 100%;", "");
            } catch {
                return "";
            }
        });
        public string displayName;
        public string name;
        /// <summary>
        /// True means sourceURL is a zip extracted into directory; false means it is one file saved
        /// as directory/startupFile.
        /// </summary>
        public bool   zippedFolder;
        public string sourceURL;
        public string versionURL;
        public string changelogURL;
        public string directory;
        public string startupFile;

        public Status status;

        /// <summary>
        /// Four-part version read from directory/version.txt; null means not installed.
        /// </summary>
        public int[] clientVersion;
        /// <summary>
        /// Null until a fetch succeeds; later failed fetches keep the last known value.
        /// </summary>
        public int[] serverVersion;

        public Button      updateButton;
        public TextBlock   updateButtonTextBlock;
        public WebView2    changelogWebView;
        public Task<string> changelogString;
        public TextBlock   statusTextBlock;
        public object      menu;
        public Grid menuGrid;
        public Task menuTask;
        public ProgramSelectButton programSelectButton;

        /// <summary>
        /// Set only inside the dispatcher callback after every menu control exists; SetUIAsync does
        /// nothing while it is false.
        /// </summary>
        public bool UI = false;
        /// <summary>
        /// Read when the update button is built, so a check already running leaves the new button
        /// disabled.
        /// </summary>
        public bool checkingupdates;

        /// <summary>
        /// Null arguments fall back to values built from name; for example name "Foo" with
        /// zippedFolder true gives source ".../Downloads/Foo.zip", startupFile "Foo.exe" and
        /// directory "Foo". An empty changelogURL is kept and makes GetChangeLog show a
        /// placeholder.
        /// </summary>
        public Program(string displayName, string name, bool zippedFolder, string sourceURL = null, string startupFile = null, string versionURL = null, string changelogURL = null, string directory = null)
        {
            this.displayName = displayName;
            this.name = name;
            this.zippedFolder = zippedFolder;

            this.sourceURL = sourceURL ?? $"https://games.example/Downloads/{name}.{(zippedFolder ? "zip" : "exe")}";
            this.versionURL = versionURL ?? $"https://games.example/versions/{name}.version";
            this.changelogURL = changelogURL ?? $"https://games.example/{name}.html";
            this.directory = directory ?? name ?? "";
            this.startupFile = startupFile ?? name + ".exe";
            // Runs on the thread pool immediately, so menu is only set once the grid has been
            // built.
            menuTask = Task.Run(async () => { return menu = await GetProgramMenuAsync(); });
        }

        protected virtual async Task<object> GetProgramMenuAsync()
        {
            // Not awaited, so the status check runs alongside building the grid; its button
            // changes are skipped until UI becomes true.
            Task.Run(async () => { await UpdateStatusAsync(); });
            // WPF controls have to be created on the dispatcher thread.
            await MainWindow.dispatcher.InvokeAsync(() => {
                menuGrid = new Grid { Margin = new Thickness(10) };
                // Rows are sized 1:2:6:2 for the back button, title, changelog view and update
                // button.
                menuGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                menuGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                menuGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6, GridUnitType.Star) });
                menuGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                menuGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var backToMainMenuButton = new Button { Content = new Viewbox { Child = new TextBlock { Text = "Back to Main Menu", TextAlignment = TextAlignment.Center, Margin = new Thickness(5) } }, Padding = new Thickness(10), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
                backToMainMenuButton.Click += MainWindow.mainWindow.MainMenuEvent;
                menuGrid.Children.Add(backToMainMenuButton);
                Grid.SetRow(backToMainMenuButton, 0);
                var programName = new Viewbox { Child = new TextBlock { Text = displayName, TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold }, Margin = new Thickness(0, 0, 0, 5) };
                menuGrid.Children.Add(programName);
                Grid.SetRow(programName, 1);
                changelogWebView = new WebView2();
                // Fetch starts here without being awaited; the task is stored for whoever shows
                // the changelog.
                changelogString = GetChangeLog();
                menuGrid.Children.Add(changelogWebView);
                Grid.SetRow(changelogWebView, 2);
                // Label reflects state at build time: installed or server version unknown gives
                // "Check For Updates", not installed gives "Install", otherwise "Update".
                updateButtonTextBlock = new TextBlock { Text = status == Status.INSTALLED || serverVersion == null ? "Check For Updates" : status == Status.NOT_INSTALLED ? "Install" : "Update", TextAlignment = TextAlignment.Center, Margin = new Thickness(5) };
                updateButton = new Button { IsEnabled = !checkingupdates, Content = new Viewbox { Child = updateButtonTextBlock }, Margin = new Thickness(5) };
                // The handler is chosen by the same test as the label so the text matches what a
                // click does.
                if (status == Status.INSTALLED || serverVersion == null) updateButton.Click += CheckForUpdatesAsyncEvent;
                else updateButton.Click += UpdateAsyncEvent;
                menuGrid.Children.Add(updateButton);
                Grid.SetRow(updateButton, 3);
                UI = true;
            });
            return menuGrid;
        }

        public virtual async Task<int[]> GetClientVersionAsync()
        {
            // A missing directory or version.txt returns null, which callers treat as not
            // installed.
            if (!Directory.Exists(directory) || !File.Exists(directory + "/version.txt")) return null;
            string versionString;
            using (StreamReader sr = new StreamReader(directory + "/version.txt"))
                versionString = await sr.ReadToEndAsync();
            return ParseVersion(versionString);
        }

        public virtual async Task<int[]> GetServerVersionAsync()
        {
            string versionString = null;
            try {
                using (HttpResponseMessage response = await MainWindow.httpClient.GetAsync(versionURL))
                    versionString = await response.Content.ReadAsStringAsync();
                // Any request failure, read failure or unparsable text ends as null.
                return ParseVersion(versionString);
            } catch {
                return null;
            }
        }

        public static int[] ParseVersion(string versionString)
        {
            var tokens = versionString.Split('.');
            if (tokens.Length != 4) return null;
            int[] version = new int[4];
            for (int i = 0; i < 4; i++)
                if (!Int32.TryParse(tokens[i], out version[i])) return null;
            return version;
        }

        /// <summary>
        /// Inverse of ParseVersion for stored versions; null becomes "N/A".
        /// </summary>
        public static string GetVersionString(int[] version)
        {
            if (version == null) return "N/A";
            return string.Join(".", version);
        }

        /// <summary>
        /// Disables the button, refreshes both versions, then relabels and rewires the button;
        /// returns whether an update or install is available.
        /// </summary>
        public virtual async Task<bool> CheckForUpdatesAsync()
        {
            checkingupdates = true;
            await SetUIAsync(() => {
                updateButton.IsEnabled = false;
                updateButtonTextBlock.Text = "Checking For Updates...";
            });
            if (await UpdateAvailableAsync(true)) {
                checkingupdates = false;
                await SetUIAsync(() => {
                    updateButtonTextBlock.Text = clientVersion == null ? "Install" : "Update";
                    // Removing both handlers before adding one leaves exactly one attached
                    // whichever was there before.
                    updateButton.Click -= CheckForUpdatesAsyncEvent;
                    updateButton.Click -= UpdateAsyncEvent;
                    updateButton.Click += UpdateAsyncEvent;
                    updateButton.IsEnabled = true;
                });
                return true;
            } else {
                checkingupdates = false;
                await SetUIAsync(() => {
                    updateButtonTextBlock.Text = "Check For Updates";
                    updateButton.Click -= CheckForUpdatesAsyncEvent;
                    updateButton.Click -= UpdateAsyncEvent;
                    updateButton.Click += CheckForUpdatesAsyncEvent;
                    updateButton.IsEnabled = true;
                });
                return false;
            }
        }

        /// <summary>
        /// Async void is needed to match the Click event signature.
        /// </summary>
        public virtual async void CheckForUpdatesAsyncEvent(object sender, RoutedEventArgs e) {
            await CheckForUpdatesAsync();
        }

        public async Task UpdateServerVersionAsync()
        {
            var serverVersion = await GetServerVersionAsync();
            // Only a successful fetch replaces serverVersion; the changelog is refreshed only once
            // the menu has a web view.
            if (serverVersion != null) {
                this.serverVersion = serverVersion;
                if (changelogWebView != null) {
                    await SetChangelogTextAsync(await GetChangeLog());
                }
            }
        }

        public async Task UpdateClientVersionAsync()
        {
            clientVersion = await GetClientVersionAsync();
            // Status changes only when installed-ness differs, so UPDATE_AVAILABLE drops back to
            // INSTALLED here and UpdateStatusAsync may raise it again.
            if (clientVersion != null && status != Status.INSTALLED) await SetStatusTextBlockAsync(status = Status.INSTALLED);
            else if (clientVersion == null && status != Status.NOT_INSTALLED) await SetStatusTextBlockAsync(status = Status.NOT_INSTALLED);
            if (changelogWebView != null) {
                await SetChangelogTextAsync(await GetChangeLog());
            }
        }

        public async Task<bool> UpdateAvailableAsync(bool updateServerVersion = false)
        {
            if (updateServerVersion) {
                await UpdateClientVersionAsync();
                await UpdateServerVersionAsync();
            }
            if (clientVersion == null)
                return serverVersion != null;
            else if (serverVersion == null)
                return false;
            else for (int i = 0; i < 4; i++)
                    if (serverVersion[i] != clientVersion[i])
                        return serverVersion[i] > clientVersion[i];
            return false;
        }

        public virtual async Task UpdateStatusAsync()
        {
            // CheckForUpdatesAsync already sets INSTALLED or NOT_INSTALLED through
            // UpdateClientVersionAsync; this only raises an installed program to UPDATE_AVAILABLE.
            if (await CheckForUpdatesAsync()) {
                if (clientVersion != null) await SetStatusTextBlockAsync(status = Status.UPDATE_AVAILABLE);
            }
            await OnStatusChange();
        }

        /// <summary>
        /// Hook for derived types; the default does nothing.
        /// </summary>
        public virtual Task OnStatusChange()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a standalone page around the first "menu" div of the changelog page, styled with
        /// the shared css. A failed download returns null, so the following Substring throws and
        /// the catch logs the error and returns a short HTML message.
        /// </summary>
        public virtual async Task<string> GetChangeLog()
        {
            string fullHtml = "nuthin'";
            try {
                string mainDiv;
                if (changelogURL.Length == 0) mainDiv = "<div class=\"menu\">sorry but I don't have a changelog for you :/</div>";
                else {
                    fullHtml = await DownloadStringAsync(changelogURL);
                    // Takes the text from the first menu div to the first closing div and drops
                    // the first anchor element: "<div class=\"menu\">A<a href=x>B</a>C</div>"
                    // becomes "<div class=\"menu\">AC</div>".
                    mainDiv = fullHtml.Substring(fullHtml.IndexOf("<div class=\"menu\">"));
                    mainDiv = mainDiv.Substring(0, mainDiv.IndexOf("</div>") + "</div>".Length);
                    int aIndex = mainDiv.IndexOf("<a ");
                    if (aIndex != -1) {
                        var part1 = mainDiv.Substring(0, aIndex);
                        var part2 = mainDiv.Substring(mainDiv.IndexOf("</a>") + "</a>".Length);
                        mainDiv = part1 + part2;
                    }
                }
                // Waits on the shared stylesheet task, which completes once for every program.
                var css = await Program.css;
                return "<html>"+
                               $"<style>{css}html{{overflow: visible;}}</style>"+
                               "<link href=\"https://fonts.googleapis.com/css?family=Raleway\" rel=\"stylesheet\">"+
                               "<head></head>"+
                               "<body overflow='hidden' oncontextmenu={return false;}>" +
                                   mainDiv +
                               "</body>"+
                       "</html>";
            } catch (Exception ex) {
                Console.WriteLine("Failed to get changelog for " + name + ":\n" + fullHtml + "\n" + ex.ToString());
                return "Failed to get changelog: <br>" +
                        ex.Message.Replace("\n", "<br>");
            }
        }

        public async Task<string> DownloadStringAsync(string stringURL)
        {
            try {
                using (HttpResponseMessage response = await MainWindow.httpClient.GetAsync(stringURL))
                    return await response.Content.ReadAsStringAsync();
            } catch {
                // Any exception becomes null, which callers must expect.
                return null;
            }
        }

        public async Task<bool> DownloadFileAsync(string sourceURL, string destinationPath)
        {
            try {
                using (HttpResponseMessage response = await MainWindow.httpClient.GetAsync(sourceURL)) {
                    // A non-success status returns false before the destination file is created or
                    // truncated.
                    if (!response.IsSuccessStatusCode) return false;
                    using (FileStream file = new FileStream(destinationPath, FileMode.Create)) {
                        await response.Content.CopyToAsync(file);
                        return true;
                    }
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns false on any exception, and entries already extracted stay on disk.
        /// </summary>
        public bool ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName)
        {
            try {
                string destinationRoot = Path.GetFullPath(destinationDirectoryName);
                // The trailing separator stops a sibling such as "Foo2" from passing the prefix
                // test for "Foo".
                if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    destinationRoot += Path.DirectorySeparatorChar;
                using (ZipArchive archive = ZipFile.OpenRead(sourceArchiveFileName))
                    foreach (var entry in archive.Entries) {
                        string path = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                        // Each entry's resolved path has to stay under the destination root,
                        // otherwise extraction stops with an exception.
                        if (!path.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Archive entry is outside of the destination directory: " + entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Entries with an empty Name are folders, so only their directory is
                        // created; files overwrite existing ones.
                        if (entry.Name != "")
                            entry.ExtractToFile(path, true);
                    }
                return true;
            } catch {
                return false;
            }
        }

        protected virtual async Task SetChangelogTextAsync(string text)
        {
            await SetUIAsync(() => {
                // Like every SetUIAsync call, this is skipped until the menu exists.
                changelogString = Task.Run(() => text);
            });
        }

        protected virtual async Task SetUpdateButtonTextAsync(string text)
        {
            await SetUIAsync(() => {
                updateButtonTextBlock.Text = text;
            });
        }

        protected virtual async Task SetStatusTextBlockAsync(Status status)
        {
            var text = status.ToString().Replace('_', ' ');
            // Unlike SetUIAsync this always dispatches, at Render priority.
            await MainWindow.dispatcher.InvokeAsync(() => {
                statusTextBlock.Text = text;
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        protected virtual async Task SetUIAsync(Action action)
        {
            if (UI) await MainWindow.dispatcher.InvokeAsync(action);
        }

        public virtual async Task UpdateAsync()
        {
            // Runs on the thread pool. The server version is refreshed first so version.txt
            // records the version that was current when downloading.
            await Task.Run(async () => {
                await SetUpdateButtonTextAsync("Downloading...");
                await SetUIAsync(() => { updateButton.IsEnabled = false; });
                Directory.CreateDirectory(directory);
                await UpdateServerVersionAsync();
                if (zippedFolder) {
                    Directory.CreateDirectory("temp");
                    string zipFile = "temp/" + name + ".zip";
                    // On any download or extract failure, CheckForUpdatesAsync restores the button
                    // and the method returns without writing version.txt, so the install still
                    // reads as old or missing.
                    if (!await DownloadFileAsync(sourceURL, zipFile)) { await CheckForUpdatesAsync(); return; }
                    await SetUpdateButtonTextAsync("Installing...");
                    if (!ExtractToDirectory(zipFile, directory)) { await CheckForUpdatesAsync(); return; }
                    // The temp zip is deleted only after a successful extract.
                    File.Delete(zipFile);
                } else if (!await DownloadFileAsync(sourceURL, directory + "/" + startupFile)) { await CheckForUpdatesAsync(); return; }
                await SetUpdateButtonTextAsync("Finishing Up...");
                // GetClientVersionAsync reads this file; a null serverVersion writes "N/A", which
                // ParseVersion rejects, so the program then reads as not installed.
                using (StreamWriter sw = new StreamWriter(directory + "/version.txt"))
                    await sw.WriteAsync(GetVersionString(serverVersion));
                await SetUpdateButtonTextAsync("Check for Updates");
                // The status check relabels and rewires the button according to the newly written
                // version.
                await UpdateStatusAsync();
                await SetUIAsync(() => { updateButton.IsEnabled = true; });
            });
        }

        /// <summary>
        /// Async void is needed to match the Click event signature.
        /// </summary>
        public virtual async void UpdateAsyncEvent(object sender, RoutedEventArgs e)
        {
            await UpdateAsync();
        }
    }
}
