/*
 * Implements the three kinds of installable Program: a Dependency such as the Flash player, a
 * Game, and the Launcher itself. Each UpdateAsync follows the same sequence. It shows progress on
 * the update button and disables it, then fetches the server version. Next it downloads either a
 * zip to temp and extracts it, or the single startup file. Finally it writes the server version to
 * version.txt in the install directory, refreshes the status and re-enables the button. A failed
 * download or extraction calls CheckForUpdatesAsync and stops. Flash games first make sure the
 * shared MainWindow.flash dependency is installed, and the Launcher finishes by restarting into
 * its new executable.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace HexLauncher;

public class Dependency : Program {
    /// <summary>
    /// Holds the running install so that a Flash game can await it instead of starting a second
    /// download of the same files; it is null before the first update.
    /// </summary>
    public Task updateTask;
    public Dependency(string displayName, string name, bool zippedFolder, string sourceURL = null, string startupFile = null, string versionURL = null, string changelogURL = null, string directory = null) : base(displayName, name, zippedFolder, sourceURL, startupFile, versionURL, changelogURL, directory) { }
    public override async Task UpdateAsync() {
        // The whole install runs inside Task.Run and is stored before being awaited, which lets
        // other callers see that it is still in progress.
        updateTask = Task.Run(async () => {
            await SetUpdateButtonTextAsync("Downloading...");
            await SetUIAsync(delegate {
                updateButton.IsEnabled = false;
            });
            Directory.CreateDirectory(directory);
            await UpdateServerVersionAsync();
            if(zippedFolder) {
                Directory.CreateDirectory("temp");
                string zipFile = "temp/" + name + ".zip";
                if(!(await DownloadFileAsync(sourceURL, zipFile))) {
                    await CheckForUpdatesAsync();
                    return;
                }
                await SetUpdateButtonTextAsync("Installing...");
                if(!ExtractToDirectory(zipFile, directory)) {
                    await CheckForUpdatesAsync();
                    return;
                }
                // Unlike in Game, the archive is deleted right after a successful extraction.
                File.Delete(zipFile);
            } else {
                if(!(await DownloadFileAsync(sourceURL, directory + "/" + startupFile))) {
                    await CheckForUpdatesAsync();
                    return;
                }
            }
            await SetUpdateButtonTextAsync("Finishing Up...");
            // version.txt is written last, after the files are in place, with the server version
            // fetched at the start of the update.
            using (StreamWriter streamWriter = new StreamWriter(directory + "/version.txt")) {
                await streamWriter.WriteAsync(GetVersionString(serverVersion));
            }
            await SetUpdateButtonTextAsync("Check for Updates");
            await UpdateStatusAsync();
            await SetUIAsync(delegate {
                updateButton.IsEnabled = true;
            });
        });
        await updateTask;
    }
}

public class Game : Program {
    public bool flash;
    public Button launchButton;
    public TextBlock launchButtonTextBlock;
    public bool launching;
    /// <summary>
    /// Flash games derive their defaults from name. For "Min Hero" the source becomes rootURL plus
    /// /SWFs/Min Hero.swf and the startup file becomes Min Hero.swf, and every game installs into
    /// games/Min Hero.
    /// </summary>
    public Game(string displayName, string name, bool zippedFolder, string sourceURL = null, bool flash = false, string startupFile = null, string versionURL = null, string changelogURL = null) : base(displayName, name, zippedFolder,
        sourceURL ?? (flash ? MainWindow.rootURL + "/SWFs/" + name + ".swf" : null),
        startupFile ?? (flash ? name + ".swf" : null),
        versionURL, changelogURL,
        "games/" + name
    ) {
        this.flash = flash;
    }

    protected override async Task<object> GetProgramMenuAsync() {
        // The status refresh runs in the background while the menu is built, so building does not
        // wait for it.
        _ = Task.Run(async () => {
            await UpdateStatusAsync();
        });
        // All controls are created on the UI thread through the dispatcher, whichever thread this
        // method runs on.
        await MainWindow.dispatcher.InvokeAsync(delegate {
            /* Program Menu GUI */
            menuGrid = new Grid() {
                Margin = new(10)
            };
            // Star heights 1:2:6:2 split the menu into elevenths, for the back button, the title,
            // the changelog view and the bottom buttons.
            menuGrid.RowDefinitions.Add(new() {
                Height = new(1d, GridUnitType.Star)
            });
            menuGrid.RowDefinitions.Add(new() {
                Height = new(2d, GridUnitType.Star)
            });
            menuGrid.RowDefinitions.Add(new() {
                Height = new(6d, GridUnitType.Star)
            });
            menuGrid.RowDefinitions.Add(new() {
                Height = new(2d, GridUnitType.Star)
            });
            menuGrid.ColumnDefinitions.Add(new() {
                Width = new(1d, GridUnitType.Star)
            });
            Button backButton = new() {
                Content = new Viewbox() {
                    Child = new TextBlock() {
                        Text = "Back to Main Menu",
                        TextAlignment = TextAlignment.Center,
                        Margin = new(5)
                    }
                },
                Padding = new(10),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            backButton.Click += delegate (object _, RoutedEventArgs __) {
                MainWindow.mainWindow.MainMenu();
            };
            menuGrid.Children.Add(backButton);
            Grid.SetRow(backButton, 0);
            Viewbox programName = new() {
                Child = new TextBlock() {
                    Text = displayName,
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.Bold
                },
                Margin = new(0, 0, 0, 5)
            };
            menuGrid.Children.Add(programName);
            Grid.SetRow(programName, 1);
            changelogWebView = new();
            // The changelog is only requested here. SelectGameAsync awaits it and queues it for
            // the web view, which cannot navigate before its core is created.
            changelogString = GetChangeLog();
            menuGrid.Children.Add(changelogWebView);
            Grid.SetRow(changelogWebView, 2);
            Grid bottomButtons = new() {
                Margin = new(10)
            };
            bottomButtons.RowDefinitions.Add(new() {
                Height = new(1d, GridUnitType.Star)
            });
            bottomButtons.ColumnDefinitions.Add(new() {
                Width = new(1d, GridUnitType.Star)
            });
            bottomButtons.ColumnDefinitions.Add(new() {
                Width = new(1d, GridUnitType.Star)
            });
            menuGrid.Children.Add(bottomButtons);
            Grid.SetRow(bottomButtons, 3);
            // The label and click handler are chosen once, from the status at build time.
            // Installed, or no known server version, offers a check; NOT_INSTALLED offers Install;
            // any other status offers Update.
            updateButtonTextBlock = new TextBlock() {
                Text = status == Status.INSTALLED || serverVersion == null ? "Check For Updates" : status == Status.NOT_INSTALLED ? "Install" : "Update",
                TextAlignment = TextAlignment.Center,
                Margin = new(5d)
            };
            // The button is disabled while an update check is already running.
            updateButton = new Button() {
                IsEnabled = !checkingupdates,
                Content = new Viewbox() {
                    Child = updateButtonTextBlock
                },
                Margin = new(5)
            };
            if(status == Status.INSTALLED || serverVersion == null) {
                updateButton.Click += CheckForUpdatesAsyncEvent;
            } else {
                updateButton.Click += UpdateAsyncEvent;
            }
            bottomButtons.Children.Add(updateButton);
            Grid.SetColumn(updateButton, 0);
            launchButtonTextBlock = new TextBlock() {
                Text = launching ? "Launching..." : "Launch",
                TextAlignment = TextAlignment.Center,
                Margin = new(5d)
            };
            launchButton = new Button() {
                IsEnabled = status != Status.NOT_INSTALLED,
                Content = new Viewbox() {
                    Child = launchButtonTextBlock
                },
                Margin = new(5)
            };
            launchButton.Click += LaunchAsyncEvent;
            bottomButtons.Children.Add(launchButton);
            Grid.SetColumn(launchButton, 1);
            UI = true;
        });
        return menuGrid;
    }
    /// <summary>
    /// Changes the launch label through SetUIAsync rather than setting the control directly.
    /// </summary>
    protected async Task SetLaunchButtonTextAsync(string text) {
        await SetUIAsync(delegate {
            launchButtonTextBlock.Text = text;
        });
    }

    /// <summary>
    /// Keeps the launch button in step with status: it is enabled for every status except
    /// NOT_INSTALLED.
    /// </summary>
    public override async Task OnStatusChange() {
        if(status != Status.NOT_INSTALLED) {
            await SetUIAsync(delegate {
                launchButton.IsEnabled = true;
            });
        } else {
            await SetUIAsync(delegate {
                launchButton.IsEnabled = false;
            });
        }
    }

    public override async Task UpdateAsync() {
        await SetUpdateButtonTextAsync("Downloading...");
        await SetUIAsync(delegate {
            updateButton.IsEnabled = false;
        });
        // Creates the install folder before anything is downloaded into it.
        Directory.CreateDirectory(directory);
        await UpdateServerVersionAsync();
        if(flash) {
            await SetUpdateButtonTextAsync("Checking Flash...");
            // The Flash player status is refreshed first, so an installed player is not downloaded
            // again.
            await MainWindow.flash.UpdateStatusAsync();
            if(MainWindow.flash.status != Status.INSTALLED) {
                // If no Flash install has started, or the last one has finished, this game starts
                // one. Otherwise it waits on the running updateTask, joining that download instead
                // of starting another.
                if(MainWindow.flash.updateTask == null || MainWindow.flash.updateTask.IsCompleted) {
                    await SetUpdateButtonTextAsync("Downloading Flash...");
                    await MainWindow.flash.UpdateAsync();
                } else {
                    await SetUpdateButtonTextAsync("Awaiting Flash Download...");
                    await MainWindow.flash.updateTask;
                }
            }
            await SetUpdateButtonTextAsync("Downloading...");
        }
        if(zippedFolder) {
            Directory.CreateDirectory("temp");
            // The archive stays in temp after extraction; the window removes that folder when it
            // closes.
            if(!(await DownloadFileAsync(sourceURL, "temp/" + name + ".zip"))) {
                await CheckForUpdatesAsync();
                return;
            }
            await SetUpdateButtonTextAsync("Installing...");
            if(!ExtractToDirectory("temp/" + name + ".zip", directory)) {
                await CheckForUpdatesAsync();
                return;
            }
        } else {
            if(!(await DownloadFileAsync(sourceURL, directory + "/" + startupFile))) {
                await CheckForUpdatesAsync();
                return;
            }
        }
        await SetUpdateButtonTextAsync("Finishing Up...");
        using (StreamWriter streamWriter = new StreamWriter(directory + "/version.txt")) {
            await streamWriter.WriteAsync(GetVersionString(serverVersion));
        }
        await SetUpdateButtonTextAsync("Check for Updates");
        await UpdateStatusAsync();
        await SetUIAsync(delegate {
            updateButton.IsEnabled = true;
        });
    }
    public async Task<bool> LaunchAsync() {
        launchButtonTextBlock.Text = "Verifying...";
        // The startup file must exist under games/<name>. If it is missing, version.txt is deleted
        // and the status is recomputed without that installed-version record.
        if(!File.Exists("games/" + name + "/" + startupFile)) {
            launchButtonTextBlock.Text = "Launch File Missing";
            File.Delete(directory + "/version.txt");
            await UpdateStatusAsync();
            launchButtonTextBlock.Text = "Launch";
            return false;
        }
        launchButtonTextBlock.Text = "Launching...";
        // Flash games are opened by passing the quoted SWF path to the Flash player executable in
        // the flash folder. The quotes keep names with spaces, such as Min Hero, as one argument.
        if(flash) {
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo() {
                FileName = "\"" + MainWindow.currentDirectory + "/flash/" + MainWindow.flashFileName + ".exe\"",
                Arguments = "\"" + MainWindow.currentDirectory + "/games/" + name + "/" + startupFile + "\"",
                WorkingDirectory = directory
            };
            System.Diagnostics.Process.Start(start);
        } else {
            // Other games run their own startup file, with the game folder as the working
            // directory.
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo() {
                FileName = MainWindow.currentDirectory + "/" + directory + "/" + startupFile,
                WorkingDirectory = directory
            };
            System.Diagnostics.Process.Start(start);
        }
        launchButtonTextBlock.Text = "Launch";
        return true;
    }
    /// <summary>
    /// The launch button stays disabled while launching. It is re-enabled here only after a
    /// successful launch; on failure only the launching flag is reset.
    /// </summary>
    public async void LaunchAsyncEvent(object sender, RoutedEventArgs e) {
        launching = true;
        launchButton.IsEnabled = false;
        if(await LaunchAsync()) {
            launchButton.IsEnabled = true;
            launching = false;
        } else {
            launching = false;
        }
    }
}

/// <summary>
/// Represents the launcher itself: it installs into the current working directory under the name
/// HexLauncher, so its executable is HexLauncher.exe beside the games and flash folders.
/// </summary>
class Launcher : Program {
    /// <summary>
    /// Initializes a new instance of the <see cref="Launcher"/> class.
    /// </summary>
    /// <param name="displayName">The program's name to display.</param>
    /// <param name="zippedFolder">Is it a zipped folder?</param>
    /// <param name="sourceURL">The URL to get the source code file from. Can be null.</param>
    /// <param name="startupFile">The startup file inside the folder. Can be null.</param>
    /// <param name="versionURL">The URL to check for version numbers. Can be null.</param>
    /// <param name="changelogURL">The URL to get the changelog from. Can be null.</param>
    public Launcher(string displayName, bool zippedFolder, string sourceURL = null, string startupFile = null, string versionURL = null, string changelogURL = null) : base(displayName, "HexLauncher", zippedFolder, sourceURL, startupFile, versionURL, changelogURL, MainWindow.currentDirectory) { }
    public override async Task UpdateAsync() {
        await SetUpdateButtonTextAsync("Downloading...");
        await SetUIAsync(delegate {
            updateButton.IsEnabled = false;
        });
        await UpdateServerVersionAsync();
        if(zippedFolder) {
            Directory.CreateDirectory("temp");
            string zipFile = "temp/" + name + ".zip";
            if(!(await DownloadFileAsync(sourceURL, zipFile))) {
                await CheckForUpdatesAsync();
                return;
            }
            await SetUpdateButtonTextAsync("Installing...");
            // A running executable cannot be overwritten on Windows but can be renamed, so
            // HexLauncher.exe becomes temp.exe to free its name; MainWindow deletes temp.exe on
            // the next start.
            File.Move(name + ".exe", "temp.exe"); // For self replacement
            ExtractToDirectory(zipFile, directory);
            File.Delete(zipFile);
        } else {
            File.Move(name + ".exe", "temp.exe"); // For self replacement
            if(!(await DownloadFileAsync(sourceURL, directory + "/" + startupFile))) {
                // If the download fails, the old executable is moved back over any partial file,
                // so a launcher is still in place.
                File.Move("temp.exe", name + ".exe", true);
                await CheckForUpdatesAsync();
                return;
            }
        }
        await SetUpdateButtonTextAsync("Finishing Up...");
        using (StreamWriter streamWriter = new StreamWriter(directory + "/version.txt")) {
            await streamWriter.WriteAsync(GetVersionString(serverVersion));
        }
        await SetUpdateButtonTextAsync("Check for Updates");
        await UpdateStatusAsync();
        await SetUIAsync(delegate {
            updateButton.IsEnabled = true;
        });
        // Launch the newly downloaded version
        MainWindow.mainWindow.Closed += delegate {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = directory + "/" + startupFile;
            process.Start();
        };
        MainWindow.mainWindow.Close();
    }
}
