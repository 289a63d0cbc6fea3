using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace ZN_Drops_Launcher;

/// <summary>
/// Builds its layout in code and raises events; App subscribes and does the fetching, launching and
/// state handling.
/// </summary>
public class MainWindow : Window
{
    private readonly TextBlock _nextDropText = new();
    private readonly TextBlock _statusText = new();
    private readonly StackPanel _content;

    /// <summary>
    /// Returns a Task so the Check now handler can await the whole check and catch nothing
    /// unobserved.
    /// </summary>
    public event Func<Task>? CheckNowRequested;
    public event Action? TestLaunchRequested;
    public event Action? ClearStateRequested;
    public event Action? ExitRequested;
    public event Action? ManageCustomDropsRequested;

    public MainWindow()
    {
        Title = "VELBELIO Drops Launcher";
        Width = 420;
        Height = 220;
        CanResize = false;
        // SizeToContent.Height lets the window grow with the three-line drop text, overriding the
        // fixed Height of 220.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _content = new StackPanel
        {
            Spacing = 12,
            Margin = new Avalonia.Thickness(18)
        };

        var title = new TextBlock
        {
            Text = "VELBELIO Drops Launcher",
            FontSize = 24,
            Foreground = new SolidColorBrush(Color.FromRgb(219, 189, 106))
        };

        _content.Children.Add(title);
        _content.Children.Add(new TextBlock { Text = "Next drop:", FontWeight = FontWeight.Bold });
        _content.Children.Add(_nextDropText);
        _content.Children.Add(_statusText);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };

        var checkButton = new Button { Content = "Check now" };
        // Null-checked before awaiting because awaiting a missing handler would throw.
        checkButton.Click += async (_, _) => { if (CheckNowRequested != null) await CheckNowRequested(); };
        buttonRow.Children.Add(checkButton);

        var testButton = new Button { Content = "Test Launch" };
        testButton.Click += (_, _) => TestLaunchRequested?.Invoke();
        buttonRow.Children.Add(testButton);

        var clearButton = new Button { Content = "Clear State" };
        clearButton.Click += (_, _) => ClearStateRequested?.Invoke();
        buttonRow.Children.Add(clearButton);

        _content.Children.Add(buttonRow);

        var customButtonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };

        var manageCustomButton = new Button { Content = "Manage Custom Drops" };
        manageCustomButton.Click += (_, _) => ManageCustomDropsRequested?.Invoke();
        customButtonRow.Children.Add(manageCustomButton);

        _content.Children.Add(customButtonRow);

        var exitButton = new Button { Content = "Exit" };
        exitButton.Click += (_, _) => ExitRequested?.Invoke();
        _content.Children.Add(exitButton);

        Content = _content;
    }

    /// <summary>
    /// Returns a completed Task so callers can await it like an async update; a null drop shows a
    /// placeholder line.
    /// </summary>
    public Task UpdateNextDrop(Drop? drop)
    {
        if (drop == null)
        {
            _nextDropText.Text = "No upcoming drop available";
            return Task.CompletedTask;
        }

        // StartDate keeps its offset, so the time shows in whatever offset the feed or dialog
        // supplied, not converted to local time.
        _nextDropText.Text = $"{drop.Name}\nStarts: {drop.StartDate:yyyy-MM-dd HH:mm}\n"; 
        return Task.CompletedTask;
    }

    public void SetStatus(string message)
    {
        _statusText.Text = message;
    }
}
