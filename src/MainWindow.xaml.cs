/*
 * Builds the launcher window: the constructor registers every dependency and game as a Program,
 * prepares the working folders and shows a main menu of three program sets. The menu is built once
 * and cached in mainMenu. Clicking a tile goes through SelectGameEvent to SelectGameAsync, which
 * awaits the program's menu, queues its changelog HTML in webViews and swaps the window content.
 * Static fields such as mainWindow, dispatcher and flash give Program subclasses access to the
 * window, its UI thread and the shared Flash dependency.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HexLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The number of games to be shown per row.
    /// </summary>
    public static int width = 3;
    /// <summary>
    /// The working directory the launcher was started in.
    /// </summary>
    public static string currentDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// Set in the constructor; Program subclasses use it to return to the main menu or to close the
    /// window.
    /// </summary>
    public static MainWindow mainWindow;
    /// <summary>
    /// The URL to download/update from.
    /// </summary>
    public const string rootURL = "https://launcher-downloads.example";
    /// <summary>
    /// The file name of the Flash player.
    /// </summary>
    public const string flashFileName = "flashplayer_27_sa";
    /// <summary>
    /// The default window title.
    /// </summary>
    public const string windowTitle = "HexLauncher";
    /// <summary>
    /// The font Raleway.
    /// </summary>
    public static FontFamily raleway = new FontFamily(new Uri("pack://application:,,,/"), "./data/fonts/#Raleway");
    /// <summary>
    /// The dispatcher of the main window's UI thread.
    /// </summary>
    public static System.Windows.Threading.Dispatcher dispatcher;
    /// <summary>
    /// Cached main menu content; it is null until MainMenu first runs, and after that the same
    /// scroll viewer is reused.
    /// </summary>
    public static object mainMenu;
    /// <summary>
    /// The HexLauncher program.
    /// </summary>
    public static Program launcher;
    /// <summary>
    /// The Flashplayer dependency.
    /// </summary>
    public static Dependency flash;
    /// <summary>
    /// These three lists feed the three program sets of the main menu, in this order.
    /// </summary>
    public static List<Program> dependencyPrograms;
    public static List<Program> myGames;
    public static List<Program> otherGames;
    public static HttpClient httpClient = new();
    /// <summary>
    /// Pairs of a program and its changelog HTML. SelectGameAsync fills the queue and
    /// OnContentRendered drains it into each program's web view.
    /// </summary>
    public static ConcurrentQueue<Tuple<Program, string>> webViews = new();

    public MainWindow() {
        // Assigned before anything else so that later code, including the ProgramSelectButton
        // constructor and CreateProgramSet, can reach the window and its dispatcher.
        mainWindow = this;
        dispatcher = Dispatcher;
        /* Dependency Programs */
        dependencyPrograms = new() {
            (launcher = new Launcher(windowTitle, true)),
            (flash = new Dependency("Flashplayer", "flash", true, rootURL + "/Downloads/" + flashFileName + ".zip", flashFileName + ".exe", null, ""))
        };
        /* My Games */
        myGames = new() {
            new Game("Flipping Flappy Bird", "Flipping Flappy Bird", false, flash: true, changelogURL: ""),
            new Game("Legends of Zelda", "Legends of Zelda", false, flash: true),
            new Game("RPG", "RPG", true),
            new Game("Modular Ships", "Modular Ships", true),
            new Game("Gravity", "Gravity", true),
            new Game("Dimensional Dungeon", "DimensionalDungeon", true),
            new Game("Roguelike", "Roguelike", true),
            new Game("Dimensional Dungeon 3D!", "DimensionalDungeon3D", true),
            new Game("WaveStuffs", "WaveStuffs", true),
            new Game("echo", "echo", true)
        };
        /* Other Games */
        otherGames = new() {
            new Game("Min Hero", "Min Hero", false, flash: true, changelogURL: ""),
            new Game("Dragon Ball Z Devolution", "Dragon Ball Z Devolution", false, flash: true, changelogURL: "")
        };
        InitializeComponent();
        Title = windowTitle;
        // temp.exe is the old launcher executable that Launcher.UpdateAsync renames during self
        // replacement; it is removed on the next start.
        if(File.Exists("temp.exe")) {
            File.Delete("temp.exe");
        }
        // Every Game installs into games/<name>, so the parent folder must exist.
        Directory.CreateDirectory("games");
        // Downloaded archives are staged in temp, and the whole folder is removed when the window
        // closes.
        Closed += delegate {
            if(Directory.Exists("temp")) {
                Directory.Delete("temp", true);
            }
        };
        Background = new SolidColorBrush(Color.FromRgb(33, 150, 243));
        MainMenu();
    }

    /// <summary>
    /// Switches window to the main menu.
    /// </summary>
    public void MainMenu() {
        // The resize handler below is attached only on this first build, so resizing always
        // updates the one cached menu.
        if(mainMenu == null) {
            ScrollViewer scrollViewer = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel stackPanel = new();
            var (utilityProgramsViewbox, utilityProgramsGrid) = CreateProgramSet("Depedency Programs", dependencyPrograms);
            stackPanel.Children.Add(utilityProgramsViewbox);
            stackPanel.Children.Add(utilityProgramsGrid);
            var (myGamesViewbox, myGamesGrid) = CreateProgramSet("My Games", myGames);
            stackPanel.Children.Add(myGamesViewbox);
            stackPanel.Children.Add(myGamesGrid);
            var (otherGamesViewbox, otherGamesGrid) = CreateProgramSet("Other Games", otherGames);
            stackPanel.Children.Add(otherGamesViewbox);
            stackPanel.Children.Add(otherGamesGrid);
            SizeChanged += delegate (object _, SizeChangedEventArgs sizeChangedEventArgs) {
                double height = sizeChangedEventArgs.NewSize.Height;
                // Headings take at most an eighth of the window height, and each grid a third of
                // it per row. For a height of 900, headings cap at 112.5 and the four-row My Games
                // grid at 1200.
                utilityProgramsViewbox.MaxHeight = myGamesViewbox.MaxHeight = otherGamesViewbox.MaxHeight = height / 8;
                utilityProgramsGrid.MaxHeight = utilityProgramsGrid.RowDefinitions.Count * height / 3;
                myGamesGrid.MaxHeight = myGamesGrid.RowDefinitions.Count * height / 3;
                otherGamesGrid.MaxHeight = otherGamesGrid.RowDefinitions.Count * height / 3;
            };
            scrollViewer.Content = stackPanel;
            mainMenu = scrollViewer;
        }
        Content = mainMenu;
    }
    /// <summary>
    /// An event wrapper for MainMenu.
    /// </summary>
    public void MainMenuEvent(object sender, RoutedEventArgs e) {
        MainMenu();
    }
    /// <summary>
    /// Create's a program select set that looks like:<br/>
    /// [            Name            ]<br/>
    /// [Icon1][Icon2][Icon3][[...]]
    /// </summary>
    /// <param name="name">The name of the set.</param>
    /// <param name="programs">The programs to use to fill the set.</param>
    public Tuple<Viewbox, Grid> CreateProgramSet(string name, List<Program> programs) {
        Grid programGrid = new() {
            Margin = new(10)
        };
        // The row count is the program count divided by width, rounded up: ten games with width 3
        // give four rows, and the last row holds one tile.
        for(int i = 0; i < Math.Ceiling((float)programs.Count / width); i++) {
            programGrid.RowDefinitions.Add(new() {
                Height = new(1d, GridUnitType.Star)
            });
        }
        for(int i = 0; i < width; i++) {
            programGrid.ColumnDefinitions.Add(new() {
                Width = new(1d, GridUnitType.Star)
            });
        }
        for(int i = 0; i < programs.Count; i++) {
            // Invoke runs synchronously, so the lambda reads i before the loop advances. The new
            // button is also stored on the program and places itself in the grid by its index.
            dispatcher.Invoke(() => programGrid.Children.Add((programs[i].programSelectButton = new(programs[i], i))));
        }
        programGrid.MaxHeight = ActualHeight;
        return new Tuple<Viewbox, Grid>(new Viewbox() { Child = new TextBlock() { Text = name, TextAlignment = TextAlignment.Center }, Margin = new(10) }, programGrid);
    }
    /// <summary>
    /// Selects a game given a Program object.
    /// </summary>
    /// <param name="program">The program to display.</param>
    public async void SelectGameAsync(Program program) {
        // menuTask builds the program menu; awaiting it ensures menu is set before it becomes the
        // content.
        if(program.menu == null) {
            await program.menuTask;
        }
        // The changelog is queued only once per program, because clearing changelogString stops
        // later selections from queuing it again.
        if (program.changelogString != null) {
            webViews.Enqueue(new(program, await program.changelogString));
            program.changelogString = null;
        }
        // When no check is running and UpdateAvailableAsync(false) returns false, a new check
        // starts in the background, and the menu switch does not wait for it.
        if (!program.checkingupdates && !(await program.UpdateAvailableAsync(false))) {
            _ = Task.Run(async () => { await program.CheckForUpdatesAsync(); });
        }
        Content = program.menu;
    }
    /// <summary>
    /// An event wrapper for SelectGameAsync.
    /// </summary>
    public void SelectGameEvent(object sender, RoutedEventArgs e) {
        // Only ProgramSelectButton instances are wired to this handler, so the cast holds.
        SelectGameAsync(((ProgramSelectButton)sender).program);
    }
    /// <summary>
    /// Called when the window's content has been rendered.<br/>
    /// Initializes the queued changelog web views.
    /// </summary>
    protected override async void OnContentRendered(EventArgs e) {
        base.OnContentRendered(e);
        // Each queued web view has its CoreWebView2 created first, because its Settings exist only
        // after that. Browser keys, context menus and dev tools are then turned off before the
        // HTML is loaded.
        while(webViews.TryDequeue(out Tuple<Program, string> program)) {
            await program.Item1.changelogWebView.EnsureCoreWebView2Async(null);
            program.Item1.changelogWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            program.Item1.changelogWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            program.Item1.changelogWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            program.Item1.changelogWebView.NavigateToString(program.Item2);
        }
    }
}
