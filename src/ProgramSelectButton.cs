/*
 * Builds a main-menu tile for one Program, with star rows 1:3:1: the name on top, an icon from the
 * data/icons resources, and the status below.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace HexLauncher;

/// <summary>
/// A button on the main menu that selects a program.
/// </summary>
public class ProgramSelectButton : Button {
    public Program program;
    public ProgramSelectButton(Program program, int index) {
        this.program = program;
        Grid grid = new();
        grid.RowDefinitions.Add(new() {
            Height = new(1d, GridUnitType.Star)
        });
        grid.RowDefinitions.Add(new() {
            Height = new(3d, GridUnitType.Star)
        });
        grid.RowDefinitions.Add(new() {
            Height = new(1d, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new() {
            Width = new(1d, GridUnitType.Star)
        });
        Viewbox programNameViewbox = new() { Child = new TextBlock() { Text = program.displayName, TextAlignment = TextAlignment.Center }, Margin = new(10d) };
        grid.Children.Add(programNameViewbox);
        Grid.SetRow(programNameViewbox, 0);
        System.Windows.Controls.Image image = new();
        try {
            // A missing icon resource throws, and the exception is swallowed so the tile simply
            // shows no image.
            image.Source = new BitmapImage(new Uri($"pack://application:,,,/data/icons/{program.name}.png", UriKind.Absolute));
        } catch { }
        grid.Children.Add(image);
        Grid.SetRow(image, 1);
        // The status label is also kept in program.statusTextBlock. Underscores become spaces, so
        // NOT_INSTALLED shows as NOT INSTALLED.
        Viewbox statusViewbox = new() { Child = program.statusTextBlock = new TextBlock() { Text = program.status.ToString().Replace('_', ' '), TextAlignment = TextAlignment.Center }, Margin = new(10d) };
        grid.Children.Add(statusViewbox);
        Grid.SetRow(statusViewbox, 2);
        Margin = new(5d);
        Click += MainWindow.mainWindow.SelectGameEvent;
        Content = grid;
        // Index 7 with width 3 lands in row 2, column 1.
        Grid.SetRow(this, index / MainWindow.width);
        Grid.SetColumn(this, index % MainWindow.width);
    }
}
